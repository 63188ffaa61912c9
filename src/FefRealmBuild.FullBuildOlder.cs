/*
 * Turns a Realm description (layout, biome, building kit, site and NPC list) into Unity objects
 * placed at an anchor point in the world. Game prefabs are looked up by name, cloned once into an
 * inactive holder, stripped of their logic and cached as templates; the Place helpers then copy
 * them into the scene aligned by bounds, grid bounds or pivot. Building runs in two phases:
 * BuildShell makes the Instance with its anchor, ground height function, ground, water, skirt and
 * rim colliders, and BuildDetails later dresses that same instance. While dressing, the statics
 * Current, CurInst, CurStruct, s_plinth, s_doorStep and the occupancy list s_occ carry state
 * between helpers, so only one realm can be dressed at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Builds a realm from templates cloned off the game's own prefabs: ground mesh and paint,
    /// the surrounding skirt, structures, walls, decor, vegetation, props, lamps, NPCs and the gate.
    /// </summary>
    public static class FefRealmBuild
    {
        /// <summary>
        /// Incremented by every placement helper and by the hand-built meshes; BuildDetails
        /// subtracts its starting value to report how many objects one realm used.
        /// </summary>
        public static int Built;                  // asset instances placed (for the log line)
        public static Realm Current;              // realm being dressed (safe spots, doors, benches)
        public const int RingSlots = 48;          // fixed anchors around the world rim
        /// <summary>
        /// Incremented by ResetWorld and each time SafeSpots computes a new list, so a reader can
        /// compare it with a stored value to see that anchor positions may have moved.
        /// </summary>
        public static int AnchorVersion;          // bumped when the anchor layout changes
        /// <summary>
        /// Cached result of SafeSpots, valid only for the generator held in s_safeFor.
        /// </summary>
        private static List<Vector2> s_safe;
        /// <summary>
        /// Generator the cached spots were computed against; a different instance forces a
        /// recompute.
        /// </summary>
        private static WorldGenerator s_safeFor;
        /// <summary>
        /// Maximum number of spots SafeSpots collects; slot RingSlots + k uses spot k.
        /// </summary>
        public const int SafeSlotCount = 64;       // overflow realms past the ring go here (see AnchorFor)
        /// <summary>
        /// Cached result of StandardShader so the shader search runs once.
        /// </summary>
        private static Shader s_standard;
        /// <summary>
        /// Name of the shader GroundMaterial ended up using, exposed through GroundShaderName.
        /// </summary>
        private static string s_groundShader;
        /// <summary>
        /// Instance being dressed by BuildDetails; Room returns true without checking anything
        /// while it is null.
        /// </summary>
        public static Instance CurInst;
        /// <summary>
        /// Structure whose House is being built; set by Structure just before House and cleared
        /// right after, so House can ask whether its host stands on stilts.
        /// </summary>
        public static RStruct CurStruct;
        /// <summary>
        /// Depth of the stone plinth for the house being built, passed from Structure to House;
        /// reset to zero after each house.
        /// </summary>
        private static float s_plinth;
        /// <summary>
        /// Height the ground falls away in front of the current door; House adds a step when it
        /// exceeds 0.25 m.
        /// </summary>
        private static float s_doorStep;
        /// <summary>
        /// Prefab names that failed lookup, collected once each.
        /// </summary>
        public static IEnumerable<string> Missing => s_missing;
        /// <summary>
        /// Number of cached lookups, counting names that resolved to nothing.
        /// </summary>
        public static int TemplateCount => s_tpl.Count;

        /// <summary>
        /// Template cache keyed by prefab name, case-insensitive; a null value records a name that
        /// has no prefab.
        /// </summary>
        private static readonly Dictionary<string, RealmTpl> s_tpl = new Dictionary<string, RealmTpl>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> s_missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Anchors supplied from outside by realm key; AnchorOf prefers these over the locally
        /// computed slot position.
        /// </summary>
        public static readonly Dictionary<string, Vector3> ServerAnchors = new Dictionary<string, Vector3>();
        private static readonly List<Vector3> s_occ = new List<Vector3>();   // claimed spots: x, radius, z
        /// <summary>
        /// Inactive parent for all template clones.
        /// </summary>
        private static GameObject s_holder;

        private static Transform Holder()
        {
            // Created lazily; Unity's null check also catches a holder destroyed by a scene
            // change.
            if (s_holder == null)
            {
                s_holder = new GameObject("FEF_RealmTemplates");
                // Because the holder is inactive, its children stay inactive too, so templates are
                // never rendered or simulated.
                s_holder.SetActive(false);
                // Keeps the template cache alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder.transform;
        }

        // ---------------- templates ----------------
        public static RealmTpl Tpl(params string[] names)
        {
            // Tries each name in order and returns the first that resolves, so callers list a
            // preferred piece followed by fallbacks; it returns null when none exists.
            foreach (var n in names)
            {
                // Null or empty names are skipped, which lets callers pass optional kit fields
                // such as kit.Fence without checking them first.
                if (string.IsNullOrEmpty(n)) continue;
                // A cached null means an earlier lookup failed, so the next name is tried without
                // asking the prefab table again.
                if (s_tpl.TryGetValue(n, out var t)) { if (t != null) return t; continue; }
                t = MakeTpl(n);
                // Storing null for a missing prefab means the lookup and its log line happen once
                // per name.
                s_tpl[n] = t;    // cache the miss too
                if (t != null) return t;
            }
            return null;
        }

        private static RealmTpl MakeTpl(string name)
        {
            // Before ZNetScene exists no prefab can be found and the name is treated as missing.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                // HashSet.Add returns false for a repeat, so each missing name is logged once.
                if (s_missing.Add(name)) Jotunn.Logger.LogInfo($"Realm Forge: no prefab named {name} (skipped)");
                return null;
            }
            GameObject clone;
            // The prefab's own active flag is remembered so the finally block can put it back even
            // if Instantiate throws.
            bool was = prefab.activeSelf;
            try
            {
                prefab.SetActive(false);           // clone inactive: no Awake, no network, no start-FX
                clone = UnityEngine.Object.Instantiate(prefab, Holder());
            }
            finally { prefab.SetActive(was); }
            // Position and rotation are reset so bounds and snap points are measured relative to
            // the clone's own pivot.
            clone.name = "tpl_" + name;
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            Strip(clone);

            // B holds the renderer bounds in clone space; PlaceBase and most size checks read it.
            var t = new RealmTpl { Go = clone, Name = name, B = LocalBounds(clone) };
            // the span of the prefab's snap points
            bool any = false; Bounds span = default;
            // Inactive children are included, so snap points on hidden parts still count.
            foreach (Transform ch in clone.GetComponentsInChildren<Transform>(true))
            {
                if (ch == clone.transform) continue;
                if (!ch.CompareTag("snappoint")) continue;
                // Snap points are converted into the clone's local space so the span shares a
                // frame with B.
                var p = clone.transform.InverseTransformPoint(ch.position);
                if (!any) { span = new Bounds(p, Vector3.zero); any = true; } else span.Encapsulate(p);
            }
            // a cluster of points in one spot tells nothing about the extent
            if (any && (span.size.x > 0.3f || span.size.y > 0.3f || span.size.z > 0.3f)) { t.S = span; t.Snap = true; }
            // S and Snap stay at their defaults when there are no snap points or they all sit
            // within 0.3 m of each other.
            return t;
        }

        /// <summary>Remove every logic component; keep meshes, colliders and lights.</summary>
        public static void Strip(GameObject go)
        {
            // Show the intact models before the piece's components are destroyed.
            foreach (var wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                // This runs before the destroy loop below because WearNTear and Fireplace are
                // themselves MonoBehaviours and disappear in that loop; the visual state has to be
                // fixed while their references are still readable.
                if (wnt.m_worn != null) wnt.m_worn.SetActive(false);
                if (wnt.m_broken != null) wnt.m_broken.SetActive(false);
                if (wnt.m_new != null) wnt.m_new.SetActive(true);
            }
            // Same idea for fire pieces: settle which child models show before the component goes.
            foreach (var fp in go.GetComponentsInChildren<Fireplace>(true))
            {
                // Show the lit, full models and hide the empty, half and low ones.
                foreach (var g in new[] { fp.m_enabledObject, fp.m_enabledObjectHigh, fp.m_fullObject })
                    if (g != null) g.SetActive(true);
                // m_fullObject was switched on above and is left alone here in case it is also one
                // of these references.
                foreach (var g in new[] { fp.m_emptyObject, fp.m_halfObject, fp.m_enabledObjectLow })
                    if (g != null && g != fp.m_fullObject) g.SetActive(false);
                // The player-base marker is hidden along with the other non-visual children.
                if (fp.m_playerBaseObject != null) fp.m_playerBaseObject.SetActive(false);
            }
            // Gathers every script, including those on inactive children, so no game logic
            // survives in the template.
            var all = go.GetComponentsInChildren<MonoBehaviour>(true);
            // The array is walked from its end to its start, and null entries are skipped.
            for (int i = all.Length - 1; i >= 0; i--)
                if (all[i] != null) UnityEngine.Object.DestroyImmediate(all[i]);
            // Joints go before rigidbodies, and both go so copies stay fixed in place instead of
            // falling under physics.
            foreach (var j in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            // Audio sources stay but no longer start by themselves when a copy is activated.
            foreach (var au in go.GetComponentsInChildren<AudioSource>(true)) au.playOnAwake = false;
        }

        /// <summary>Bounds of all active renderers, measured in the object's local space (no physics colliders involved).</summary>
        internal static Bounds LocalBounds(GameObject go)
        {
            // All corners are expressed in the root's local space, so the result ignores where the
            // root stands in the world.
            var root = go.transform;
            var hi = new HashSet<Renderer>();
            // Renderers in LOD levels 1 and above are gathered so that only level 0 contributes to
            // the bounds.
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lod.GetLODs();
                for (int k = 1; k < lods.Length; k++)
                    foreach (var r in lods[k].renderers) if (r != null) hi.Add(r);   // lower LODs repeat the same footprint
            }
            // Starts empty; the first corner seeds the box and later ones enlarge it.
            bool any = false; Bounds b = default;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                // A renderer counts only if it has a mesh, is not a lower LOD and nothing between
                // it and the root is switched off, so hidden worn or broken models do not inflate
                // the box.
                if (mf.sharedMesh == null || mr == null || hi.Contains(mr) || !ActiveUnder(mf.transform, root)) continue;
                var lb = mf.sharedMesh.bounds;
                // The eight corners of each mesh's own box go through the child's transform, so
                // rotated or scaled children are measured correctly; for a box centred at (0,1,0)
                // with extents (1,1,1) the corners run from (-1,0,-1) to (1,2,1).
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the minus or plus side on x, y and z, covering all
                    // eight combinations.
                    var p = lb.center + Vector3.Scale(lb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    var lp = root.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (!any) { b = new Bounds(lp, Vector3.zero); any = true; } else b.Encapsulate(lp);
                }
            }
            // Skinned meshes use the renderer's localBounds, which already sit in the renderer's
            // own space.
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk.sharedMesh == null || hi.Contains(sk) || !ActiveUnder(sk.transform, root)) continue;
                var lb = sk.localBounds;
                for (int c = 0; c < 8; c++)
                {
                    var p = lb.center + Vector3.Scale(lb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    var lp = root.InverseTransformPoint(sk.transform.TransformPoint(p));
                    if (!any) { b = new Bounds(lp, Vector3.zero); any = true; } else b.Encapsulate(lp);
                }
            }
            // With no usable mesh the result is a 1 m cube resting on the origin, so the placement
            // helpers still get a usable footprint.
            if (!any) b = new Bounds(Vector3.up * 0.5f, Vector3.one);
            return b;
        }

        /// <summary>True if nothing between t and root is switched off.</summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            // The root itself is excluded because template clones are inactive at their root;
            // checking it would reject every renderer.
            for (var c = t; c != null && c != root; c = c.parent)
                if (!c.gameObject.activeSelf) return false;
            return true;
        }

        // ---------------- placement ----------------
        /// <summary>Place at the prefab's own pivot, scaled. Returns the instance.</summary>
        public static GameObject Inst(RealmTpl t, Vector3 pos, Quaternion rot, Vector3 scale, Transform parent)
        {
            // Template clones are inactive, so the copy starts inactive and is switched on only
            // after position and scale are set.
            var go = UnityEngine.Object.Instantiate(t.Go, parent);
            go.transform.SetPositionAndRotation(pos, rot);
            // The requested scale multiplies the prefab's own scale instead of replacing it.
            go.transform.localScale = Vector3.Scale(t.Go.transform.localScale, scale);
            go.SetActive(true);
            Built++;
            return go;
        }

        /// <summary>Place so the bottom centre of the template's bounds sits on baseCentre.</summary>
        public static GameObject PlaceBase(RealmTpl t, Vector3 baseCentre, Quaternion rot, Vector3 scale, Transform parent)
        {
            // Final scale is the prefab's scale times the requested one, and the bounds pivot is
            // scaled by it below.
            var s = Vector3.Scale(t.Go.transform.localScale, scale);
            // Pivot is the bottom centre of the renderer bounds in template space.
            var pivot = new Vector3(t.B.center.x, t.B.min.y, t.B.center.z);
            // The scaled, rotated pivot offset is subtracted so that point lands on baseCentre;
            // with centre (0,1,0.5), min.y 0, scale 2 and no rotation the pivot (0,0,0.5) becomes
            // (0,0,1) and the object goes to baseCentre - (0,0,1).
            Vector3 pos = baseCentre - rot * Vector3.Scale(pivot, s);
            var go = UnityEngine.Object.Instantiate(t.Go, parent);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = s;
            go.SetActive(true);
            Built++;
            return go;
        }


        /// <summary>Native pivot (trees, NPC models): the given position is where the piece stands.</summary>
        public static GameObject PlacePivot(RealmTpl t, Vector3 pos, Quaternion rot, Vector3 scale, Transform parent) => Inst(t, pos, rot, scale, parent);

        /// <summary>Like PlaceBase, but measured on the template's grid bounds.</summary>
        public static GameObject PlaceGrid(RealmTpl t, Vector3 baseCentre, Quaternion rot, Vector3 scale, Transform parent)
        {
            // Works like PlaceBase but uses the template's G bounds, which WallLine and Floor also
            // measure with.
            var g = t.G; var s = Vector3.Scale(t.Go.transform.localScale, scale);
            var pivot = new Vector3(g.center.x, g.min.y, g.center.z);
            var go = UnityEngine.Object.Instantiate(t.Go, parent);
            go.transform.SetPositionAndRotation(baseCentre - rot * Vector3.Scale(pivot, s), rot);
            go.transform.localScale = s;
            go.SetActive(true);
            Built++;
            return go;
        }

        // ---------------- anchors: rim ring + scattered safe spots ----------------
        public static Vector3 AnchorOf(string key, int slot, string mode)
        {
            // A server anchor for this key wins; otherwise the slot position is computed locally.
            if (key != null && ServerAnchors.TryGetValue(key, out var a)) return a;
            return AnchorFor(slot, mode);
        }

        /// <summary>New world or different seed: forget the previous layout.</summary>
        public static void ResetWorld()
        {
            // Clears the safe-spot cache and the server anchors, and bumps AnchorVersion.
            s_safe = null; s_safeFor = null; ServerAnchors.Clear(); AnchorVersion++;
        }

        /// <summary>The fixed ring the first realms use; slots past the ring take the safe spots.</summary>
        public static Vector3 AnchorFor(int slot, string mode)
        {
            // Height of the anchor: 31 for edge (sea) realms, 3600 for deep realms and 2500 for
            // every other mode.
            float hgt = mode == "edge" ? 31f : mode == "deep" ? 3600f : 2500f;
            if (slot >= RingSlots)
            {
                // Slots past the ring index into the safe spots, so slot 48 uses spot 0 and slot
                // 49 spot 1.
                var spots = SafeSpots();
                int k = slot - RingSlots;
                // When there are fewer safe spots than needed, or the generator is not ready and
                // the list is empty, the slot falls through to the ring formula below.
                if (k < spots.Count) return new Vector3(spots[k].x, hgt, spots[k].y);
            }
            // Each slot advances the angle by a fixed step from a 0.03 rad start; slot 0 gives
            // about (10195, h, 306) at radius 10200.
            double ang = slot * 0.1308996938995747 + 0.03;
            float r = 10200f;
            return new Vector3((float)(Math.Cos(ang) * r), hgt, (float)(Math.Sin(ang) * r));
        }

        /// <summary>True if (x, z) lies within margin of either of the two outer circles tested here.</summary>
        public static bool OddRegion(float x, float z, float margin)
        {
            // The limit shrinks by margin, so a larger margin flags more points; with margin 900
            // the limit is 10980.
            float b = 11880f - margin;
            // Distance from the point to (0, -4000); for (0, 7000) this is 11000, above 10980, so
            // the point is flagged.
            if ((new Vector2(x, z + 4000f)).magnitude > b) return true;
            if ((new Vector2(x, z - 4000f)).magnitude > b) return true;
            return false;
        }
        /// <summary>
        /// Returns up to SafeSlotCount spots, each at least 1350 m from the others, preferring ones
        /// surrounded by low ground.
        /// </summary>
        public static List<Vector2> SafeSpots()
        {
            var wg = WorldGenerator.instance;
            // The cached list is reused when it was made for the current generator, or when no
            // generator exists at the moment.
            if (s_safe != null && (wg == null || ReferenceEquals(wg, s_safeFor))) return s_safe;
            var found = new List<Vector2>();
            // Nothing is cached here, so a later call with a generator does the real search.
            if (wg == null) return found;   // too early to ask; nothing is cached

            // Everything here asks the game's own deterministic generator: same world, same answer.
            bool sea(Vector2 p)
            {
                // water at the point itself and all around it out to 300 m
                if (wg.GetHeight(p.x, p.y) > 24f) return false;
                // The point must be at most 24 high and 48 samples on rings of 100, 200 and 300 m
                // at most 26, so a spot counts as sea only with low ground on all sides.
                foreach (float rad in new float[] { 100f, 200f, 300f })
                    for (int k = 0; k < 16; k++)
                    {
                        float a = k * Mathf.PI * 2f / 16;
                        if (wg.GetHeight(p.x + Mathf.Cos(a) * rad, p.y + Mathf.Sin(a) * rad) > 26f) return false;
                    }
                return true;
            }
            // picked spots stay at least 1350 m apart
            bool Room(Vector2 p) => !found.Any(q => (q - p).magnitude < 1350f);
            // Candidates on a 400 m grid from -9200 to 9200 on both axes, 47 by 47 points.
            var far = new List<Vector2>();
            for (float x = -9200; x <= 9200; x += 400)
                for (float z = -9200; z <= 9200; z += 400)
                {
                    var p = new Vector2(x, z);
                    // Keeps only points between 2500 and 9000 m from the world centre and clear of
                    // the OddRegion band by 900 m.
                    if (p.magnitude > 9000f || p.magnitude < 2500f || OddRegion(x, z, 900f)) continue;
                    far.Add(p);
                }
            // Ordering by rounded distance and then by x and z gives a fixed visiting order, so
            // the same world always yields the same spots in the same slots.
            far = far.OrderByDescending(c => Mathf.Round(c.magnitude))   // outermost first
                     .ThenBy(c => c.x).ThenBy(c => c.y).ToList();
            // Two passes: prefer spots over open sea, then fill the remaining slots.
            int deep = 0;
            // First pass takes only sea spots that keep the 1350 m spacing.
            foreach (var c in far)
            {
                // Stops as soon as the 64 slots are filled.
                if (found.Count >= SafeSlotCount) break;
                if (!Room(c) || !sea(c)) continue;
                found.Add(c); deep++;
            }
            // Second pass fills what is left from all candidates in the same order; spots taken in
            // the first pass fail Room because they are at distance zero from themselves.
            foreach (var c in far)
            {
                if (found.Count >= SafeSlotCount) break;
                if (Room(c)) found.Add(c);
            }
            // The bump tells AnchorVersion readers that anchors beyond the ring may have changed.
            s_safe = found; s_safeFor = wg; AnchorVersion++;
            Jotunn.Logger.LogInfo($"Realm Forge: {found.Count} realm spots inside the world's normal biomes ({deep} over open sea)");
            return found;
        }

        // ---------------- whole-realm instance ----------------
        public class Instance
        {
            /// <summary>
            /// Key the realm is stored under; AnchorOf and the gate use it.
            /// </summary>
            public string Key;
            public Realm Realm;
            /// <summary>
            /// World position of the realm's local origin; all layout coordinates are offsets from
            /// it.
            /// </summary>
            public Vector3 Anchor;
            /// <summary>
            /// Root holds Shell (ground, water, skirt, rim) and Details; Skirt is also referenced
            /// from Shell.
            /// </summary>
            public GameObject Root, Shell, Details, Skirt;
            public Texture2D GroundTex;     // painted biome/paths/fields/craters/scorch
            public Texture2D MaskTex;       // biome mask for the terrain shader, or null = paint-only
            /// <summary>
            /// Local height of the water surface: -1 for sea realms, -0.75 for the rest.
            /// </summary>
            public float WaterY;
            public bool Sea;
            /// <summary>
            /// Play radius, 1.25 times the layout radius; the ground mesh, rim walls and Contains
            /// all derive from it.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Set by MakeInstance; every ground query, including Ground and World, goes through
            /// it.
            /// </summary>
            public Func<float, float, float> GroundFn;     // realm-local x,z -> terrain height (local space)

            /// <summary>
            /// Spawn point: the layout entry raised 0.6 m above ground, or to 2.1 m above the water
            /// on boardwalk layouts if that is higher; with ground 0.2 and WaterY -0.75 a boardwalk
            /// entry sits at 1.35.
            /// </summary>
            public Vector3 Entry => Anchor + new Vector3(
                (float)Realm.Layout.Entry[0],
                Mathf.Max(Ground((float)Realm.Layout.Entry[0], (float)Realm.Layout.Entry[1]) + 0.6f,
                          Realm.Layout.Boardwalk ? WaterY + 2.1f : -999f),
                (float)Realm.Layout.Entry[1]);

            public float Ground(float x, float z) => GroundFn(x, z);
            /// <summary>
            /// Turns layout coordinates into a world point on the ground, lifted by dy.
            /// </summary>
            public Vector3 World(double x, double z, float dy = 0f)
            {
                float gy = Ground((float)x, (float)z);
                return Anchor + new Vector3((float)x, gy + dy, (float)z);
            }
            /// <summary>Are these world coordinates inside this realm?</summary>
            public bool Contains(Vector3 p, float pad = 1.15f)
            {
                // Horizontal test against the padded radius plus a band from 80 m below to 260 m
                // above the anchor; with Radius 60 and the default pad a point 68 m out still
                // counts as inside.
                var d = p - Anchor;
                return new Vector2(d.x, d.z).magnitude < Radius * pad && d.y > -80f && d.y < 260f;
            }
        }

        public static Instance BuildShell(string key, Realm r, int slot)
        {
            // Only the shell is built here; BuildDetails is a separate later call on the same
            // instance.
            var inst = MakeInstance(key, r, slot);
            BuildShellObjects(inst);
            return inst;
        }

        /// <summary>Anchor, radius, water level and the ground height function, without any objects.</summary>
        public static Instance MakeInstance(string key, Realm r, int slot)
        {
            // The anchor comes from AnchorOf, so a server anchor overrides the slot.
            var inst = new Instance
            {
                Key = key, Realm = r,
                Anchor = AnchorOf(key, slot, r.AnchorMode),
                Sea = r.AnchorMode == "edge",
            };
            var L = r.Layout;
            float G = (float)L.R;
            // Example: layout R 50 gives Radius 62.5.
            inst.Radius = G * 1.25f;
            inst.WaterY = inst.Sea ? -1f : -0.75f;

            // ---- ground function (realm-local) ----
            var rng = new RealmRng(r.Seed, "ground");
            // Noise offsets come from the realm seed so every realm gets its own but repeatable
            // ground.
            float ox = (float)rng.Range(0, 1e3), oz = (float)rng.Range(0, 1e3);
            var mounds = L.Decor.Where(d => d.T == "mound").ToList();
            // Cliff entries hold a z line and a kind; kind 0 is a low step and kind 1 a full
            // cliff.
            var steps = L.Cliffs.Where(c => c[1] == 0).Select(c => (float)c[0]).ToList();
            var cliffs = L.Cliffs.Where(c => c[1] == 1).Select(c => (float)c[0]).ToList();
            // The closure captures these lists and the instance, so later layout changes are not
            // seen.
            inst.GroundFn = (x, z) =>
            {
                // Base undulation of plus or minus 0.3 m.
                float h = (Mathf.PerlinNoise(ox + x * 0.035f, oz + z * 0.035f) - 0.5f) * 0.6f;
                // North of a cliff line the ground rises 7 m plus 0.25 m per metre beyond it,
                // capped at 6 more; 20 m beyond the line this adds 7 + 5 = 12 m.
                foreach (float c in cliffs) if (z > c) h += 7f + Mathf.Min(6f, (z - c) * 0.25f);
                // Each step line adds a flat 2.5 m north of it.
                foreach (float c in steps) if (z > c) h += 2.5f;
                // Mounds add a cone peaking at 3.5 m in the centre; 5 m from the centre of a mound
                // of radius 10 adds 1.75 m.
                foreach (var m in mounds)
                {
                    float dist = new Vector2(x - (float)m.X, z - (float)m.Z).magnitude;
                    if (dist < m.R) h += 3.5f * (1 - dist / (float)m.R);
                }
                // Water cells override everything above with a fixed depth, deeper at sea.
                if (L.IsWater(x, z)) h = inst.Sea ? -3.5f : -1.6f;
                float e = new Vector2(x, z).magnitude;
                // Sea realms slope down 0.6 m per metre beyond 96% of the radius; land realms keep
                // their height to the rim.
                if (e > inst.Radius * 0.96f) h -= inst.Sea ? (e - inst.Radius * 0.96f) * 0.6f : 0f;
                return h;
            };
            return inst;
        }

        private static void BuildShellObjects(Instance inst)
        {
            var r = inst.Realm; var L = r.Layout;
            var groundFn = inst.GroundFn;

            // The root sits at the anchor, so children placed with local coordinates line up with
            // the layout.
            inst.Root = new GameObject("FEF_Realm_" + inst.Key);
            inst.Root.transform.position = inst.Anchor;

            inst.Shell = new GameObject("shell");
            inst.Shell.transform.SetParent(inst.Root.transform, false);

            // ---- ground mesh ----
            int N = 110;
            // The grid spans twice the play radius, so each cell is 2G/110 wide; Radius 62.5 gives
            // about 1.14 m cells.
            float G = inst.Radius;
            var verts = new Vector3[(N + 1) * (N + 1)];
            var uvs = new Vector2[verts.Length];
            // Vertex heights come straight from the ground function; UVs run 0 to 1 across the
            // square so the painted texture covers the whole grid.
            for (int zi = 0; zi <= N; zi++)
            for (int xi = 0; xi <= N; xi++)
            {
                float x = -G + 2 * G * xi / N, z = -G + 2 * G * zi / N;
                float y = groundFn(x, z);
                verts[zi * (N + 1) + xi] = new Vector3(x, y, z);
                uvs[zi * (N + 1) + xi] = new Vector2(xi / (float)N, zi / (float)N);
            }
            var tris = new List<int>();
            for (int zi = 0; zi < N; zi++)
            for (int xi = 0; xi < N; xi++)
            {
                // Uses the cell centre to decide whether the cell is kept.
                float cx = -G + 2 * G * (xi + 0.5f) / N, cz = -G + 2 * G * (zi + 0.5f) / N;
                // Cells whose centre lies outside the radius are left out, giving a round ground
                // patch with a stepped edge.
                if (new Vector2(cx, cz).magnitude > G) continue;   // rim cells removed
                // Indices of the cell's four corners: a and b on row zi, c and d on the next row.
                int a = zi * (N + 1) + xi, b = a + 1, c = a + N + 1, d = c + 1;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }
            var mesh = new Mesh { name = "realm_ground" };
            // The index buffer is set to 32-bit before any triangles are assigned.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts; mesh.uv = uvs; mesh.triangles = tris.ToArray();
            // Every vertex gets the same biome colour; terrain materials can read it from the mesh
            // colours.
            var biomeCol = FefRealmTerrain.BiomeColor(r.Biome.Id);
            var cols = new Color32[verts.Length];
            for (int i = 0; i < cols.Length; i++) cols[i] = biomeCol;
            mesh.colors32 = cols;
            // Normals and tangents are rebuilt after the geometry is final because the ground
            // shader may use both.
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();

            var ground = new GameObject("ground");
            ground.transform.SetParent(inst.Shell.transform, false);
            // The ground is on the static solid layer so players and physics treat it as terrain.
            ground.layer = LayerMask.NameToLayer("static_solid");
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = ground.AddComponent<MeshRenderer>();

            // The painted texture is always made, even when the terrain shader is used instead.
            inst.GroundTex = PaintGround(inst);
            // The mask is only made when the terrain module is on; otherwise MaskTex stays null
            // and the painted texture is the whole surface.
            inst.MaskTex = FefRealmTerrain.On ? FefRealmTerrain.PaintMask(inst) : null;
            var waterRef = inst.Sea ? (float?)inst.WaterY : null;
            // Sea realms pass their water height to the terrain material; land realms pass null.
            var mat = FefRealmTerrain.On ? FefRealmTerrain.Material(inst.MaskTex, inst.Anchor.y, r.Biome?.Id, waterRef) : null;
            // Falls back to the Standard-based painted material when there is no terrain material.
            mr.sharedMaterial = mat ?? GroundMaterial(inst.GroundTex);
            // The collider shares the render mesh, so walking height matches what is drawn.
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;

            // Sea realms have no skirt; otherwise the terrain version is used only when a terrain
            // material was actually made.
            if (!inst.Sea)
                inst.Skirt = FefRealmTerrain.On && mat != null
                    ? FefRealmTerrain.Skirt(inst, G, biomeCol)
                    : Skirt(inst, G, mr.sharedMaterial);

            // ---- water (mesh, no logic) ----
            if (!inst.Sea && L.WaterFn.Count > 0)
            {
                // The disc is a fan: one centre vertex plus 73 rim vertices, the last one
                // repeating the first angle so the fan closes.
                const int wN = 72;
                var wv = new List<Vector3> { Vector3.zero };
                int winner = wN;
                for (int i = 0; i <= winner; i++)
                {
                    float a = i * Mathf.PI * 2 / winner;
                    // Rim at 95% of the radius, the same circle as the rim walls.
                    wv.Add(new Vector3(Mathf.Cos(a) * G * 0.95f, 0, Mathf.Sin(a) * G * 0.95f));
                }
                var wt = new List<int>();
                // Each triangle joins the centre to two neighbouring rim vertices.
                for (int i = 1; i <= winner; i++) { wt.Add(0); wt.Add(i + 1); wt.Add(i); }
                var wm = new Mesh { name = "realm_water" };
                wm.SetVertices(wv); wm.SetTriangles(wt, 0); wm.RecalculateNormals(); wm.RecalculateBounds();
                var wg = new GameObject("water");
                wg.transform.SetParent(inst.Shell.transform, false);
                // The disc is a flat plane at WaterY; the ground function sinks water cells to
                // -1.6 so the surface shows above them.
                wg.transform.localPosition = new Vector3(0, inst.WaterY, 0);
                wg.AddComponent<MeshFilter>().sharedMesh = wm;
                // Same mapping as the ground UVs: the disc's world extent becomes 0 to 1.
                var uv = wv.Select(v => new Vector2(v.x / (2 * G) + 0.5f, v.z / (2 * G) + 0.5f)).ToList();
                wm.SetUVs(0, uv);
                var wr = wg.AddComponent<MeshRenderer>();
                // A terrain water material is tried first, then the simple tinted one.
                wr.sharedMaterial = (FefRealmTerrain.On ? FefRealmTerrain.WaterMaterial(r.Biome) : null) ?? WaterMaterial(r.Biome);
                // The time driver is added only for the material named realm_water_valheim.
                if (wr.sharedMaterial != null && wr.sharedMaterial.name == "realm_water_valheim")
                    wg.AddComponent<FefRealmWaterTime>();
                wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                wr.receiveShadows = false;
            }

            // ---- invisible rim walls with colliders (keep players in) ----
            const int segs = FefRealmBuild.RingSlots;
            var edge = new GameObject("edge");
            edge.transform.SetParent(inst.Shell.transform, false);
            edge.layer = LayerMask.NameToLayer("static_solid");
            for (int i = 0; i < segs; i++)
            {
                float a0 = i * Mathf.PI * 2 / segs, a1 = (i + 1) * Mathf.PI * 2 / segs;
                // Walls stand on the same 95% circle as the water edge.
                float er = G * 0.95f;
                var e0 = new Vector3(Mathf.Cos(a0) * er, 0, Mathf.Sin(a0) * er);
                var e1 = new Vector3(Mathf.Cos(a1) * er, 0, Mathf.Sin(a1) * er);
                var mid = (e0 + e1) / 2;
                var w = new GameObject("e" + i) { layer = edge.layer };
                w.transform.SetParent(edge.transform, false);
                // Land walls are centred 4 m above the ground at the chord midpoint; with height
                // 12 they reach 2 m below it and 10 m above.
                w.transform.localPosition = mid + Vector3.up * (inst.Sea ? 2f : groundFn(mid.x, mid.z) + 4f);
                // Each box faces along its chord, so its local z runs along the wall.
                w.transform.localRotation = Quaternion.LookRotation(e1 - e0);
                var bc = w.AddComponent<BoxCollider>();
                // Boxes are 0.5 m thick and 0.5 m longer than the chord so neighbours overlap and
                // leave no gap at the joints.
                bc.size = new Vector3(0.5f, inst.Sea ? 40f : 12f, (e1 - e0).magnitude + 0.5f);
            }
        }

        // ---------------- surroundings beyond the wall ----------------
        /// <summary>
        /// Ground that runs on past the rim instead of ending: concentric rings dropped slightly
        /// below the play area, reaching out to 3.2 km, with the realm's own ground colours.
        /// </summary>
        private static GameObject Skirt(Instance inst, float G, Material groundMat)
        {
            // Each ring has N + 1 vertices; the last repeats the first angle so the UVs and
            // triangle strips close without a seam.
            int N = 72;
            // Ring radii, starting just inside the rim; with G 50 they are 48.5, 80, 200, 900 and
            // 3200 m.
            float[] band = { G * 0.97f, G * 1.6f, G * 4f, 900, 3200 };
            // Each ring sits this far below the realm origin, deepest next to the rim.
            float[] drop = { -4.2f, -2.5f, -1.5f, -1f, -1f };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int k = 0; k < band.Length; k++)
                for (int i = 0; i <= N; i++)
                {
                    float a = i * Mathf.PI * 2f / N;
                    float rr = band[k];
                    v.Add(new Vector3(Mathf.Cos(a) * rr, drop[k], Mathf.Sin(a) * rr));
                    // UVs are the ring position divided by 40, so the small texture repeats every
                    // 40 m.
                    uv.Add(new Vector2(Mathf.Cos(a) * rr / 40f, Mathf.Sin(a) * rr / 40f));
                }
            for (int k = 0; k < band.Length - 1; k++)
                for (int i = 0; i < N; i++)
                {
                    // Indices of the quad between ring k and ring k + 1 at angle step i.
                    int a = k * (N + 1) + i, b = a + 1, c = a + N + 1, d = c + 1;
                    t.AddRange(new[] { a, b, c, b, d, c });
                }
            var m = new Mesh { name = "realm_skirt" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            var go = new GameObject("skirt");
            go.transform.SetParent(inst.Shell.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            // A private copy with its own tiling texture.
            var skirtMat = new Material(groundMat) { name = "realm_skirt" };
            skirtMat.mainTexture = SkirtTexture(inst.Realm);
            // The texture is set to repeat because the UVs run far past 1.
            if (skirtMat.HasProperty("_MainTex")) skirtMat.mainTexture.wrapMode = TextureWrapMode.Repeat;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = skirtMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// A small tiling texture for the far ground: the biome's two ground colours blended by noise.
        /// </summary>
        private static Texture2D SkirtTexture(Realm r)
        {
            // The texture side length reuses the SafeSlotCount value, 64 pixels.
            const int N = FefRealmBuild.SafeSlotCount;
            var tex = new Texture2D(N, N, TextureFormat.RGB24, true)
            { wrapMode = TextureWrapMode.Repeat, name = "realm_skirt" };
            var a = Hex(r.Biome.Ground[0]); var b = Hex(r.Biome.Ground[1]);
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Two noise octaves weighted 0.6 and 0.4 give a soft blend of the two ground
                    // colours.
                    float n = Mathf.PerlinNoise(x * 0.15f, y * 0.15f) * 0.6f
                            + Mathf.PerlinNoise(x * 0.5f + 7f, y * 0.5f + 3f) * 0.4f;
                    // Blend weight is kept at 0.1 or more, and the colour is darkened to 82%, the
                    // same factor as the painted ground.
                    px[y * N + x] = Color.Lerp(a, b, n * 0.9f + 0.1f) * 0.82f;
                }
            // Mipmaps are built because the skirt is seen at long distances.
            tex.SetPixels(px); tex.Apply(true);
            return tex;
        }

        // ---------------- ground texture paint ----------------
        /// <summary>
        /// Paints the ground texture: biome soil noise, water, field furrows, plaza paving,
        /// road dirt, scorch under ruined buildings and craters.
        /// </summary>
        public static Texture2D PaintGround(Instance inst)
        {
            var r = inst.Realm; var L = r.Layout;
            // 384 pixels across 2G; Radius 62.5 gives about 0.33 m per pixel.
            const int PX = 384;
            float G = inst.Radius;
            var tex = new Texture2D(PX, PX, TextureFormat.RGB24, true)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, anisoLevel = 4, name = "realm_ground" };
            var ga = Hex(r.Biome.Ground[0]);
            var gb = Hex(r.Biome.Ground[1]);
            // road dirt: grey on dark biomes, brown elsewhere
            var fdt = r.Biome.Id is "mistlands" or "shadowfell" or "underdark" or "ashlands" or "fire" or "earth"
                ? new Color(0.45f, 0.43f, 0.41f) : new Color(0.62f, 0.53f, 0.38f);
            // Lava biomes paint their water an orange tone.
            var water = r.Biome.Lava ? new Color(0.75f, 0.32f, 0.12f) : new Color(0.24f, 0.35f, 0.33f);
            var plank = new Color(0.47f, 0.36f, 0.22f);

            // A seeded stream named paint, separate from the ground stream, gives its own noise
            // offsets.
            var rng = new RealmRng(r.Seed, "paint");
            float nox = (float)rng.Range(0, 500), noz = (float)rng.Range(0, 500);
            var px = new Color[PX * PX];

            // geometry to test against
            var roadSegs = new List<double[][]>();
            // Each road polyline is split into two-point segments for the distance test.
            foreach (var path in L.Roads)
                for (int i = 0; i < path.Count - 1; i++) roadSegs.Add(new[] { path[i], path[i + 1] });
            // Fields get the furrow pattern; only structs flagged Field are tested here.
            var structs = L.Structs.Where(s => s.Field).ToList();
            var streetDecor = L.Decor.Where(d => d.T == "square").ToList();
            var ruined = L.Structs.Where(s => s.Burnt).ToList();
            var craters = L.Decor.Where(d => d.T == "crater").ToList();

            for (int y = 0; y < PX; y++)
                for (int x = 0; x < PX; x++)
                {
                    // Pixel centres are mapped to layout coordinates, the same frame the ground
                    // mesh and layout use.
                    float wx = -G + 2 * G * (x + 0.5f) / PX;
                    float wz = -G + 2 * G * (y + 0.5f) / PX;
                    float n = Mathf.PerlinNoise(nox + wx * 0.06f, noz + wz * 0.06f) * 0.7f +
                              Mathf.PerlinNoise(nox + wx * 0.4f, noz + wz * 0.4f) * 0.3f;
                    // Later layers overwrite or blend over this base, so their order decides what
                    // shows on top.
                    Color c = Color.Lerp(ga, gb, n) * 0.82f;   // darker than the raw surface colour

                    // Water mostly takes the water colour, blended a little toward ground by
                    // noise.
                    if (L.IsWater(wx, wz)) { c = Color.Lerp(water, gb, 0.25f * n); }
                    // Field test uses the unrotated box of width W and depth D; the first matching
                    // field wins.
                    foreach (var s in structs)
                        if (System.Math.Abs(wx - s.X) < s.W / 2.0 && System.Math.Abs(wz - s.Z) < s.D / 2.0)
                        { c = (((int)System.Math.Floor((wx - s.X) / 1.5)) & 1) == 0 ? plank : Color.Lerp(plank, ga, 0.55f); break; }   // field furrows
                    // Squares blend toward grey paving, keeping up to 15% of the current colour at
                    // high noise.
                    foreach (var d in streetDecor)
                        if (System.Math.Abs(wx - d.X) < d.S / 2.0 && System.Math.Abs(wz - d.Z) < d.S / 2.0)
                            c = Color.Lerp(new Color(0.55f, 0.53f, 0.49f), c, 0.15f * n);   // plaza paving

                    // roads: dirt margin everywhere, except under boardwalks
                    if (!L.Boardwalk)
                        foreach (var sg in roadSegs)
                        {
                            // Distance from the pixel to the road segment, from
                            // FefRealmGen.SegDist.
                            double dd = FefRealmGen.SegDist(wx, wz, sg[0], sg[1]);
                            // Within 2.4 m the colour leans toward road dirt, strongest at the
                            // centre line; at 1.2 m with noise 0.5 the blend factor is 0.25 + 0.05
                            // = 0.3, so 70% dirt.
                            if (dd < 2.4) { c = Color.Lerp(fdt, c, (float)(dd / 2.4) * 0.5f + 0.1f * n); break; }
                        }

                    // scorch / rubble patches
                    foreach (var s in ruined)
                        if (System.Math.Abs(wx - s.X) < s.W * 0.8 && System.Math.Abs(wz - s.Z) < s.D * 0.8)
                            c = Color.Lerp(c, new Color(0.12f, 0.11f, 0.10f), 0.6f);
                    // Craters darken everything inside their radius by the same 60% blend as
                    // scorch.
                    foreach (var c2 in craters)
                        if (new Vector2(wx - (float)c2.X, wz - (float)c2.Z).magnitude < c2.R)
                            c = Color.Lerp(c, new Color(0.2f, 0.17f, 0.14f), 0.6f);

                    // Rows follow the layout z axis, matching the grid UVs where v grows with z.
                    px[y * PX + x] = c;
                }

            // Mipmaps are rebuilt after writing all pixels.
            tex.SetPixels(px); tex.Apply(true);
            return tex;
        }

        public static string GroundShaderName => s_groundShader;

        /// <summary>The Standard shader, or the one a vanilla creature prefab uses if it is Standard.</summary>
        public static Shader StandardShader()
        {
            // Looked up once and cached; a null result is searched again on the next call.
            if (s_standard != null) return s_standard;
            s_standard = Shader.Find("Standard");
            // When Shader.Find cannot see Standard, the shader is borrowed from a creature prefab
            // whose material uses it.
            if (s_standard == null && ZNetScene.instance != null)
                foreach (var name in new[] { "Boar", "Deer", "Neck", "Greyling" })
                {
                    var sh = ZNetScene.instance.GetPrefab(name)?.GetComponentInChildren<SkinnedMeshRenderer>(true)?.sharedMaterial?.shader;
                    if (sh != null && sh.name == "Standard") { s_standard = sh; break; }
                }
            return s_standard;
        }

        /// <summary>Material of the largest mesh -- the body of the piece, skipping snow, particle and transparent parts.</summary>
        public static Material MainMaterial(RealmTpl t)
        {
            // Returns null for a missing template, so callers can chain Tpl straight into it.
            if (t == null) return null;
            Material best = null;
            float bestArea = -1;
            foreach (var mr in t.Go.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = mr.sharedMaterial;
                var mf = mr.GetComponent<MeshFilter>();
                if (m == null || mf == null || mf.sharedMesh == null || m.shader == null) continue;
                var sn = m.shader.name.ToLowerInvariant();
                if (sn.Contains("snow") || sn.Contains("particle") || sn.Contains("transparent") ||
                    mr.name.ToLowerInvariant().Contains("snow")) continue;
                // Uses the squared diagonal of the mesh bounds as a size measure, so the largest
                // body part wins.
                float area = mf.sharedMesh.bounds.size.sqrMagnitude;
                if (area > bestArea) { bestArea = area; best = m; }
            }
            return best;
        }

        /// <summary>
        /// Modules whose NPCs are placed inside the building instead of at the door.
        /// </summary>
        private static readonly string[] Indoors = { "tavern", "longhouse", "hall", "temple", "chapel", "keep", "smithy" };


        public static Material GroundMaterial(Texture2D tex)
        {
            Material m = null;
            // Prefers a plain Standard material so the painted texture shows without extra maps.
            var std = StandardShader();
            if (std != null) { m = new Material(std); s_groundShader = "Standard"; }
            else
            {
                // Without Standard, the material of a stone or wood floor piece is copied; if
                // neither exists, Diffuse is used.
                var stone = MainMaterial(Tpl("stone_floor_2x2", "wood_floor"));
                m = stone != null ? new Material(stone) : new Material(Shader.Find("Diffuse"));
                // The name is recorded for GroundShaderName; "?" when the material has no shader.
                s_groundShader = m.shader != null ? m.shader.name : "?";
            }
            // Detail maps would tile visibly across the ground; the painted texture alone is the surface.
            foreach (var ch in new[] { "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(ch)) m.SetTexture(ch, null);
            m.mainTexture = tex;
            // White tint, low gloss and no metal keep the painted colours as painted.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            m.name = "realm_ground";
            return m;
        }

        public static Material WaterMaterial(RBiome b)
        {
            // Sprites/Default is preferred, with Unlit/Color as the fallback.
            var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"))
            {
                color = b.Lava ? new Color(1, 0.38f, 0.1f, 0.92f)
                     : b.Id == "swamp" ? new Color(0.2f, 0.24f, 0.16f, 0.82f)
                     : new Color(0.16f, 0.3f, 0.36f, 0.75f),
                renderQueue = 3000,
            };
            return m;
        }

        public static Color Hex(string h)
        {
            // Null or unparsable strings give grey instead of an error.
            if (h != null && ColorUtility.TryParseHtmlString(h, out var c)) return c;
            return Color.gray;
        }

        // ---------------- details: structures, decor, NPCs, lights ----------------
        /// <summary>Everything beyond the ground and the rim wall.</summary>
        public static void BuildDetails(Instance inst)
        {
            // A second call on an instance that already has details does nothing.
            if (inst.Details != null) return;   // already dressed
            float t0 = Time.realtimeSinceStartup;
            // Starting count for the per-realm object total in the final log line.
            int b0 = Built;
            inst.Details = new GameObject("details");
            inst.Details.transform.SetParent(inst.Root.transform, false);
            var r = inst.Realm;
            var kit = r.Kit;
            var L = r.Layout;
            var det = inst.Details.transform;

            // The details stream is shared by structures, decor, vegetation yaw and prop yaw in
            // that order, so adding or removing a draw in any of them changes everything drawn
            // after it.
            var rng = new RealmRng(r.Seed, "details");
            // These statics are read by Room, Clear, House and other helpers for the rest of this
            // call.
            Current = r;   // safe spots, doors, benches read the realm being dressed
            var decorRng = new RealmRng(r.Seed, "decor");
            CurInst = inst;
            // Occupancy starts fresh for each realm.
            s_occ.Clear();
            // Reserves a 3.5 m circle around the spot 3 m south of the entry, the same spot
            // NearGate tests and the gate is built at.
            Claim((float)L.Entry[0], (float)L.Entry[1] - 3f, 3.5f);
            // Fire pits are reserved before any props or lamps so those keep clear of them.
            foreach (var d in L.Decor.Where(x => x.T == "fire"))   // camp fire pits are fixed spots
                if (ClearSpot(inst, d.X, d.Z, 1.8f, out var fx, out var fz)) Claim((float)fx, (float)fz, 1.6f);

            foreach (var s in L.Structs)
            {
                // Each structure is wrapped on its own, so one that throws is logged and the rest
                // still build.
                try
                {
                    // Fields get crops and an owner instead of a building.
                    if (s.Field) { FefRealmDecor.Field(inst, s, decorRng, det); continue; }   // crops + owner
                    Structure(inst, s, kit, rng, det);
                    // Docks also get a boat.
                    if (s.Module == "dock") FefRealmDecor.Boat(inst, s, decorRng, det);
                    // banners on an intact gatehouse
                    if (s.Module == "gatehouse" && !s.Burnt) FefRealmDecor.GateBanners(inst, s, det);
                }
                catch (System.Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: {s.Module}: {e.Message}"); }
            }
            try
            {
                // Gloomy moods and deathly sites get a graveyard.
                if ((new[] { "mourning", "haunted", "plague", "omen", "famine" }).Contains(r.Amb.Id) ||
                    r.Site.Id is "crypt" or "barrow" or "battlefield" or "burnedvillage" or "hauntedinn")
                    FefRealmDecor.Graveyard(inst, decorRng, det);
                // Farming and trading sites get livestock.
                if (r.Site.Kind is "village" or "camp" || r.Site.Id is "tradepost" or "roadinn")
                {
                    // a small herd of livestock
                    var herd = new GameObject("herd").transform;
                    herd.SetParent(det, false);
                    // The herd is centred at 15% of R east and 35% south of the realm centre, on
                    // the ground.
                    herd.position = inst.World(r.Layout.R * 0.15, -r.Layout.R * 0.35);
                    // Plains herds use Lox and Boar; other biomes Boar, Hen and Deer.
                    FefRealmDecor.Animals(herd, r.Biome.Id == "plains" ? new[] { "Lox", "Boar" } : new[] { "Boar", "Hen", "Deer" },
                        4, 14f, 10f, decorRng);
                }
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: decor: {e.Message}"); }
            // Walls come after structures; each run is guarded on its own.
            foreach (var w in L.Walls)
            {
                try { WallRun(inst, w, kit, det); } catch (System.Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: wall: {e.Message}"); }
            }
            // Every decor entry is built, each guarded on its own.
            foreach (var d in L.Decor)
            {
                try { Decor(inst, d, rng, det); } catch (System.Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: decor: {e.Message}"); }
            }

            // paths over water = boardwalk
            if (L.Boardwalk)
                foreach (var path in L.Roads)
                    for (int i = 0; i < path.Count - 1; i++)
                        Boardwalk(inst, path[i], path[i + 1], kit, det);

            // hand-authored set pieces
            try { FefRealmSetPieces.Place(inst, det); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: set pieces: {e.Message}"); }

            // vegetation, kept clear of the gate and of set pieces
            foreach (var vg in r.Veg)
                if (vg.Prefab != null && !NearGate(inst, vg.X, vg.Z, vg.T == "tree" ? 4.5 : 5.5)
                    && !FefRealmSetPieces.Blocks(vg.X, vg.Z))
                {
                    // Vegetation whose prefab cannot be found is skipped.
                    var v = Tpl(vg.Prefab); if (v == null) continue;
                    float vbase = inst.Ground((float)vg.X, (float)vg.Z);
                    // In land realms, plants on ground more than 0.2 m below the water are dropped
                    // unless the biome's tree type is dead.
                    if (!inst.Sea && vbase < inst.WaterY - 0.2f && r.Biome.Tree != "dead") continue;   // no stumps inside ponds
                    // Yaw comes from the shared details stream.
                    var q = Quaternion.Euler(0, (float)(rng.F() * 360), 0);
                    float s = (float)vg.S; float lift = 0.15f;
                    if (vg.T == "rock")
                    {
                        // cap rock footprint and height
                        float rh = Mathf.Max(0.3f, v.B.size.y), rw = Mathf.Max(0.3f, Mathf.Max(v.B.size.x, v.B.size.z));
                        // Rocks are shrunk so they stay at most 2.5 m high and 4 m wide, then sunk
                        // by a quarter of their height; a 5 m tall, 3 m wide rock at scale 1
                        // becomes 0.5 and sinks 0.625 m.
                        s *= Mathf.Min(1f, Mathf.Min(2.5f / rh, 4.0f / rw)); lift = rh * s * 0.25f;
                    }
                    // Trees use their own pivot, sunk 5 cm; everything else sits on its bounds
                    // base, lowered by lift.
                    if (vg.T == "tree") PlacePivot(v, inst.Anchor + new Vector3((float)vg.X, vbase - 0.05f, (float)vg.Z), q, Vector3.one * s, det);
                    else PlaceBase(v, inst.Anchor + new Vector3((float)vg.X, vbase - lift, (float)vg.Z), q, Vector3.one * s, det);
                }

            // Props, lamps and benches run after structures and decor so they respect every
            // claimed spot.
            try { Props(inst, rng, det); } catch (Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: props: {e.Message}"); }
            SignPosts(inst, det);
            try { RoadLamps(inst, det); } catch (Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: lamps: {e.Message}"); }
            try { DoorBenches(inst, det); } catch (Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: benches: {e.Message}"); }
            try { FefRealmGrass.Plant(inst, det); } catch (Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: grass: {e.Message}"); }
            // NPCs, lights, ceiling and gate come last; the gate goes at the entry spot that was
            // reserved at the start.
            Npcs(inst, det);
            Lights(inst, det);
            if (r.AnchorMode == "deep") Ceiling(inst, det);
            Gate(inst, det);
            // Counter kept elsewhere of how many realms have been dressed.
            FefRealm.BuiltDetails++;
            Jotunn.Logger.LogInfo($"Realm Forge: built {r.Name} ({Built - b0} objects, {(Time.realtimeSinceStartup - t0) * 1000:0} ms)");
        }

        /// <summary>A pair of posts in front of each key structure.</summary>
        private static void SignPosts(Instance inst, Transform parent)
        {
            // A wooden pole is preferred, with a log pole as fallback.
            var t = Tpl("wood_pole", "wood_pole_log");
            if (t == null) return;
            // Pole height, at least 0.5, used to scale each post to 2 m.
            float bh0 = Mathf.Max(0.5f, t.B.size.y);
            // Only key structures that are not ghosts get posts.
            foreach (var s in inst.Realm.Layout.Structs.Where(x => x.Key > 0 && !x.Ghost))
            {
                var q = Quaternion.Euler(0, -(float)s.Rot, 0);
                // Structures turn by -Rot; the posts go past the right-hand front corner, 0.2 m
                // beyond the side and 0.6 m in front of the front face.
                var front = new Vector3((float)s.X, 0, (float)s.Z) + q * new Vector3((float)s.W / 2f + 0.2f, 0, -(float)s.D / 2f - 0.6f);
                var side = q * Vector3.right;
                // Two posts, 0.6 m either side of that point along the structure's x axis.
                foreach (float o in new[] { -0.6f, 0.6f })
                {
                    var p = front + side * o;
                    // Posts sink 0.2 m into the ground.
                    PlaceBase(t, inst.World(p.x, p.z, -0.2f), q, new Vector3(0.7f, 2f / bh0, 0.7f), parent);
                }
            }
        }

        /// <summary>Reject spots in water, near the rim or inside any structure footprint (padded).</summary>
        public static bool Clear(Instance inst, float x, float z, float margin, RStruct skip = null)
        {
            var L0 = inst.Realm.Layout;
            if (L0.IsWater(x, z)) return false;
            // Points beyond 92% of the layout radius are rejected; with R 50 anything past 46 m
            // fails.
            if (x * x + z * z > L0.R * 0.92 * (L0.R * 0.92)) return false;   // stay well inside the rim
            foreach (var s in L0.Structs)
            {
                // Ghost structures and the one given as skip do not block.
                if (s.Ghost || s == skip) continue;
                if (s.Field) continue;   // fields can be walked on
                // Turning by +Rot undoes the -Rot the structure was placed with, so the point
                // lands in the structure's own frame.
                var lp = Quaternion.Euler(0, (float)s.Rot, 0) * new Vector3(x - (float)s.X, 0, z - (float)s.Z);
                // Padded box test; a negative margin shrinks the box and lets a piece sit closer
                // to or against the wall.
                if (Mathf.Abs(lp.x) < (float)s.W / 2f + margin && Mathf.Abs(lp.z) < (float)s.D / 2f + margin) return false;
            }
            return true;
        }

        /// <summary>
        /// Stored as (x, radius, z), the layout s_occ uses.
        /// </summary>
        public static void Claim(float x, float z, float rad) => s_occ.Add(new Vector3(x, rad, z));

        /// <summary>Is (x, z) within rad of the spot in front of the entry?</summary>
        public static bool NearGate(Instance inst, double x, double z, double rad)
        {
            var e = inst.Realm.Layout.Entry;
            // Layouts without an entry have no gate area.
            if (e == null) return false;
            // Measured from 3 m south of the entry, where the gate stands.
            double dx = x - e[0], dz = z - (e[1] - 3);
            return dx * dx + dz * dz < rad * rad;
        }

        public static bool Room(float x, float z, float rad, float margin, RStruct skip = null)
        {
            // With no instance being dressed there is nothing to test against.
            if (CurInst == null) return true;
            foreach (var o in s_occ)
            {
                // Two circles collide when closer than the sum of their radii plus 0.25 m.
                float dx = x - o.x, dz = z - o.z, rr = rad + o.y + 0.25f;
                if (dx * dx + dz * dz < rr * rr) return false;
            }
            // Structures are tested with margin plus rad; a prop of radius 0.3 with margin -0.4
            // gives -0.1, slightly inside the wall line.
            return Clear(CurInst, x, z, margin + rad, skip);
        }

        public static bool RoomNear(float x, float z, float rad, float margin, float maxR, out float ox, out float oz, RStruct skip = null)
        {
            ox = x; oz = z;
            // The requested spot is tried first and kept when free.
            if (Room(x, z, rad, margin, skip)) return true;
            // rings every 0.75 m, twelve directions each
            for (float r = 0.75f; r <= maxR; r += 0.75f)
                for (int k = 0; k < 12; k++)
                {
                    // Twelve directions 30 degrees apart, turned by 0.37 rad per metre of ring
                    // radius so neighbouring rings do not search along the same lines.
                    float a = k * Mathf.PI / 6f + r * 0.37f;
                    float nx = x + Mathf.Cos(a) * r, nz = z + Mathf.Sin(a) * r;
                    // The first free point found is returned; with maxR 3 that is four rings and
                    // at most 48 extra tries.
                    if (Room(nx, nz, rad, margin, skip)) { ox = nx; oz = nz; return true; }
                }
            // On failure ox and oz still hold the starting point.
            return false;
        }

        /// <summary>Placed radius from the template's bounds.</summary>
        public static float Radius(RealmTpl t, float scale = 1f)
            => t == null ? 0.5f : Mathf.Max(0.3f, Mathf.Max(t.B.size.x, t.B.size.z) * 0.5f * scale);

        /// <summary>The nearest spot within 10 m that is clear of structures.</summary>
        public static bool ClearSpot(Instance inst, double x, double z, float margin, out double ox, out double oz)
        {
            // Only structures and the rim are tested here, not the occupancy list.
            ox = x; oz = z;
            if (Clear(inst, (float)x, (float)z, margin)) return true;
            // Rings every 1 m out to 10 m, 12 directions each, turned per ring like RoomNear.
            for (float r = 1f; r <= 10f; r++)
                for (int k = 0; k < 12; k++)
                {
                    double a = k * System.Math.PI / 6 + r * 0.37;
                    double nx = x + System.Math.Cos(a) * r, nz = z + System.Math.Sin(a) * r;
                    if (Clear(inst, (float)nx, (float)nz, margin)) { ox = nx; oz = nz; return true; }
                }
            return false;
        }

        // ---------------- props ----------------
        /// <summary>Props that make no sense as placed pieces.</summary>
        private static readonly HashSet<string> SkipProps = new HashSet<string>
        {
            "bone-thin livestock", "pilgrim tents", "open doors", "gallows",
        };

        /// <summary>Set dressing placed around the realm's structures.</summary>
        private static void Props(Instance inst, RealmRng rng, Transform parent)
        {
            var r = inst.Realm;
            // Props go only around real buildings; docks, bridges and wagons are left out.
            var structs = r.Layout.Structs.Where(x => !x.Ghost && !x.Field && x.Module != "dock" && x.Module != "bridge" && x.Module != "wagon").ToList();
            // With no building to attach to, no prop is placed.
            if (structs.Count == 0) return;
            // own stream for the placement draws
            var rrng = new RealmRng(r.Seed, "props");
            int k = 0;
            foreach (var pr in r.Props)
            {
                k++;
                // k is incremented before the skip so skipped props still move the structure
                // rotation on.
                if (SkipProps.Contains(pr.Prop ?? "")) continue;
                var t = Tpl(pr.Prefab); if (t == null) continue;
                // Structures are picked as k times 7 modulo the count; with 5 structures k = 1 to
                // 5 picks 2, 4, 1, 3, 0.
                var s = structs[(k * 7) % structs.Count];
                var q = Quaternion.Euler(0, -(float)s.Rot, 0);
                // Half-extents of the structure and the prop's placed radius.
                float sw = (float)s.W / 2f, sd = (float)s.D / 2f, rad = Radius(t);
                string pp = pr.Prefab ?? "";
                // Signs, item stands and wall torches are treated as upright wall pieces.
                bool upright = pp is "sign" or "itemstand" or "piece_walltorch";
                // Banners are mounted on walls.
                bool wallMount = pp.StartsWith("piece_banner");
                // Which side wall to use and a spot along its length within 60% of the half-depth.
                float side = rrng.F() < 0.5 ? -1f : 1f;
                float lz = (float)rrng.Range(-sd * 0.6, sd * 0.6);

                // upright pieces against a wall, banners on a wall, the rest in the yard
                if (upright && Regex.IsMatch(s.Module ?? "", "^(market|well|stones|monolith|mound|bridge|dock|tent|tent_large|wagon|wreck|cave|ruin_room|stable|gatehouse)$")) continue;   // those carry their own dressing
                // Burnt buildings get no upright pieces.
                if (upright && s.Burnt) continue;
                if (upright)
                {
                    // Just outside the side wall, 0.12 m from it.
                    var lc = new Vector3(side * (sw + 0.12f), 0, lz);
                    var p = new Vector3((float)s.X, 0, (float)s.Z) + q * lc;
                    // Passing s as skip means the host wall does not block; the negative margin
                    // allows touching it.
                    if (Room(p.x, p.z, 0.3f, -0.4f, s))
                    {
                        // Mounted 1.6 m above the floor height.
                        float yy = StructY(inst, s) + 1.6f;
                        // Turned 90 degrees to face away from the wall on either side.
                        PlaceBase(t, inst.Anchor + new Vector3(p.x, yy, p.z), q * Quaternion.Euler(0, side > 0 ? 90 : -90, 0), Vector3.one, parent);
                        Claim(p.x, p.z, 0.3f);
                    }
                }
                else
                {
                    // Banners go 0.45 m off the side wall; other pieces go beside it 60% of the
                    // time, otherwise behind the building, both kept clear by their own radius.
                    var cand = wallMount ? new Vector3(side * (sw + 0.45f), 0, lz) :
                        (rrng.F() < 0.6 ? new Vector3(side * (sw + 0.6f + rad), 0, lz) : new Vector3((float)rrng.Range(-sw*0.7, sw*0.7), 0, sd + 0.6f + rad));
                    var p = new Vector3((float)s.X, 0, (float)s.Z) + q * cand;
                    // Banners may move at most 1 m from the chosen point, other props up to 3 m.
                    if (RoomNear(p.x, p.z, rad, 0.2f, wallMount ? 1f : 3f, out float gx, out float gz))
                    {
                        // Banners face out from the wall; yard props get a random yaw from the
                        // shared details stream.
                        var rot = wallMount ? q * Quaternion.Euler(0, side > 0 ? 90 : -90, 0) : Quaternion.Euler(0, (float)(rng.F() * 360), 0);
                        PlaceBase(t, inst.World(gx, gz), rot, Vector3.one, parent);
                        Claim(gx, gz, rad);
                    }
                }
            }
        }

        /// <summary>
        /// Street lamps in village, town and castle realms: torch pieces alternating along both sides
        /// of the roads, each with a small shadowless point light.
        /// </summary>
        private static void RoadLamps(Instance inst, Transform parent)
        {
            var r = inst.Realm;
            var L = r.Layout;
            // Deep realms and boardwalk layouts get no road lamps.
            if (r.AnchorMode == "deep" || L.Boardwalk) return;
            var kind = r.Site.Kind;
            if (kind != "village" && kind != "town" && kind != "castle") return;
            var t = kind != "village"
                ? Tpl("piece_groundtorch", "piece_groundtorch_wood")
                : Tpl("piece_groundtorch_wood", "piece_groundtorch");   // village: wooden torches first
            // walk the road lines and skip occupied spots
            if (t == null) return;
            var spots = new List<Vector2>();
            // Flips after every candidate, including rejected ones, so lamps alternate sides along
            // the road.
            int sideOf = 1;
            foreach (var path in L.Roads)
                for (int i = 0; i < path.Count - 1; i++)
                {
                    var a = new Vector2((float)path[i][0], (float)path[i][1]);
                    var aDir = new Vector2((float)path[i + 1][0], (float)path[i + 1][1]) - a;
                    float len = aDir.magnitude;
                    // Segments shorter than 4 m are skipped.
                    if (len < 4) continue;
                    // n is the segment direction turned 90 degrees, pointing to the left.
                    aDir /= len; var n = new Vector2(-aDir.y, aDir.x);
                    // Candidates every 18 m starting 9 m in and stopping 4 m before the end; a 40
                    // m segment gets candidates at 9 and 27.
                    for (float u = 9f; u < len - 4; u += 18f)
                    {
                        // At 24 lamps the whole method returns, ending all roads.
                        if (spots.Count >= 24) return;   // enough along the lanes
                        var c = a + aDir * u + n * (sideOf * 3.6f); sideOf = -sideOf;
                        // No two lamps within 10 m.
                        if (spots.Any(o => (o - c).sqrMagnitude < 10f * 10f)) continue;
                        bool ok = Room(c.x, c.y, 0.4f, 0.8f);
                        // Every road segment must be at least 3 m away; the 3.6 m side offset
                        // passes for its own segment, but other roads or sharp bends can reject a
                        // spot.
                        if (ok) foreach (var path2 in L.Roads)
                            for (int j = 0; j < path2.Count - 1 && ok; j++)
                                if (FefRealmGen.SegDist(c.x, c.y, path2[j], path2[j + 1]) < 3.0) ok = false;
                        if (!ok) continue;   // blocked: skip this spot, the line continues
                        spots.Add(c); Claim(c.x, c.y, 0.4f);
                        // Torch base sunk 5 cm.
                        PlaceBase(t, inst.World(c.x, c.y, -0.05f), Quaternion.identity, Vector3.one, parent);
                        var go = new GameObject("streetlamp");
                        go.transform.SetParent(parent, false);
                        // The light hangs 1.9 m above the ground at the torch.
                        go.transform.position = inst.World(c.x, c.y, 1.9f);
                        var lt = go.AddComponent<Light>();
                        lt.type = LightType.Point;
                        lt.color = new Color(1f, 0.7f, 0.4f);
                        lt.range = 7f;
                        lt.intensity = 0.9f;
                        lt.shadows = LightShadows.None;
                    }
                }
        }

        /// <summary>
        /// A bench beside the front door of some intact houses, facing out, off to one side of the door.
        /// </summary>
        private static void DoorBenches(Instance inst, Transform parent)
        {
            var r = inst.Realm;
            // Deep realms and stilt sites get no benches.
            if (r.AnchorMode == "deep" || r.Site.Layout == "stilts") return;   // no benches on platforms
            var t = Tpl("piece_logbench01", "piece_bench01");
            if (t == null) return;
            // own stream, independent of the other placements
            var rng = new RealmRng(r.Seed, "benches");
            int nn = 0;
            foreach (var s in r.Layout.Structs)
            {
                // Only intact, plain, non-key buildings qualify.
                if (s.Ghost || s.Burnt || s.Tent || s.Field || s.Key > 0) continue;
                if (s.Module != "house" && s.Module != "house_large") continue;
                // Houses whose draw exceeds 0.45 get no bench.
                if (rng.F() > 0.45) continue;
                var q = Quaternion.Euler(0, -(float)s.Rot, 0);
                float sgn = rng.F() < 0.5 ? -1f : 1f;
                // Offset from the door: half the width minus 1.3, at most 2.2; a 6 m wide house
                // gives 1.7.
                float dx = sgn * Mathf.Min((float)s.W / 2f - 1.3f, 2.2f);
                // Under 1.4 m the bench would block the door, so houses narrower than 5.4 m get
                // none.
                if (Mathf.Abs(dx) < 1.4f) continue;   // too narrow to clear the door
                // 0.75 m in front of the front face, which is at -D/2.
                var off = new Vector3(dx, 0, -(float)s.D / 2f - 0.75f);
                var p = new Vector3((float)s.X, 0, (float)s.Z) + q * off;
                // Bench height follows the floor, 2 cm above it.
                float segBase = StructY(inst, s) + 0.02f;
                // Where the ground falls more than 0.6 m below the floor the bench is skipped.
                if (inst.Ground(p.x, p.z) < segBase - 0.6f) continue;   // dip: no bench under the overhang
                // Host house ignored and a negative margin, so the bench may sit against the wall.
                if (!Room(p.x, p.z, 0.8f, -0.9f, s)) continue;
                Claim(p.x, p.z, 0.8f);
                // The bench stands at floor height or on higher ground, whichever is higher.
                PlaceBase(t, inst.Anchor + new Vector3(p.x, Mathf.Max(segBase, inst.Ground(p.x, p.z)), p.z),
                    q * Quaternion.Euler(0, 180, 0), Vector3.one, parent);
                // At most 12 benches per realm.
                if (++nn >= 12) break;
            }
        }

        /// <summary>Highest ground under the structure's centre and corners.</summary>
        private static float BaseY(Instance inst, RStruct s)
        {
            // Samples the centre and the points ±W/2, ±D/2 from it.
            float cx = (float)s.X, cz = (float)s.Z, ex = (float)s.W / 2f, ez = (float)s.D / 2f;
            float h = inst.Ground(cx, cz);
            foreach (var v in new[] { new Vector2(-ex, -ez), new Vector2(ex, -ez), new Vector2(-ex, ez), new Vector2(ex, ez) })
                h = Mathf.Max(h, inst.Ground(cx + v.x, cz + v.y));
            return h;
        }

        /// <summary>Structures on stilt sites, or non-dock structures standing in water on lake sites.</summary>
        public static bool OnStilts(Instance inst, RStruct s)
        {
            // Tents never count, nor calls with missing data.
            if (inst?.Realm?.Site == null || s == null || s.Tent) return false;
            // && binds tighter than ||, so every structure on a stilts site counts, while on a
            // lake site only non-dock structures whose centre is in water do.
            return inst.Realm.Site.Layout == "stilts"
                || inst.Realm.Site.Layout == "lake" && s.Module != "dock"
                && inst.Realm.Layout.IsWater(s.X, s.Z);
        }

        /// <summary>
        /// Floor height of a structure: the highest ground under it, lifted above the water for docks and stilts.
        /// </summary>
        public static float StructY(Instance inst, RStruct s)
        {
            // Floor sits 0.1 m below the highest ground under it.
            float y = BaseY(inst, s) - 0.1f;
            if (s.Module == "dock" || OnStilts(inst, s))   // platforms stand above the water
                y = Mathf.Max(y, inst.WaterY + (OnStilts(inst, s) ? 1.4f : 0.5f));
            return y;
        }

        private static void Structure(Instance inst, RStruct s, RKit kit, RealmRng rng, Transform parent)
        {
            // Guard so fields never get a building.
            if (s.Field) return;   // fields are dressed by FefRealmDecor.Field
            var r = inst.Realm;
            bool stilts = OnStilts(inst, s);
            float segBase = StructY(inst, s);
            // Structure root at the floor height; module builders work in this local frame.
            var centre = inst.Anchor + new Vector3((float)s.X, segBase, (float)s.Z);
            var rot = Quaternion.Euler(0, -(float)s.Rot, 0);
            // The label names the object when set, otherwise the module does.
            var go = new GameObject(s.Label ?? s.Module);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(centre, rot);
            var T = go.transform;
            // Every footprint is treated as at least 2 by 2 m.
            float w = Mathf.Max(2f, (float)s.W), d = Mathf.Max(2f, (float)s.D);

            switch (s.Module)
            {
                case "tent": case "tent_large": Tent(T, w, d); break;
                case "wagon":
                {
                    var t = Tpl("Cart"); if (t == null) break;
                    PlaceBase(t, centre, rot, Vector3.one, T);
                    break;
                }
                case "wreck": Wreck(T, centre, rot, w, d, rng); break;
                case "dock": Dock(inst, T, centre, rot, w, d, kit); break;
                case "well": Well(T, kit); break;
                case "market": Market(T, w, d, kit, rng); break;
                case "stones": StoneRing(T, w, rng); break;
                case "monolith": Monolith(T, s.Label ?? "", rng); break;
                case "mound": Mound(T, w, d); break;
                case "cave": Cave(T, w, d); break;
                case "bridge": Bridge(inst, T, centre, rot, w, d, kit); break;
                case "ruin_room": Floor(T, w, d, Tpl("stone_floor_2x2", kit.Floor), 0.02f, 0.55f, rng); break;
                case "tower": case "tower_small":
                {
                    // Ordinary towers are 12 m and small ones 9 m.
                    float h = s.Module == "tower" ? 12f : 9f;
                    float ww = w;
                    // round towers on tower sites are tall and slim
                    if (s.Round && r.Site.Layout == "tower")
                    {
                        h = r.Site.Id == "wizardtower" ? 26f : 20f;
                        ww = Mathf.Min(w, 10f);
                    }
                    // Stone for castles and towns; key towers get a door.
                    Tower(T, ww, h, kit, s.Burnt, r.Site.Kind == "castle" || r.Site.Kind == "town", s.Key > 0);
                    break;
                }
                case "stable":
                {
                    // Stable: four corner poles at 2.6 m, one back wall, a roof and interior.
                    var pole = Tpl(kit.Pole, "wood_pole");
                    if (pole != null)
                        foreach (var v in new[] { new Vector3(-w/2,0,-d/2), new Vector3(w/2,0,-d/2), new Vector3(w/2,0,d/2), new Vector3(-w/2,0,d/2) })
                            PlaceBase(pole, T.TransformPoint(v), T.rotation, new Vector3(1, 2.6f / Mathf.Max(0.5f, pole.B.size.y), 1), T);
                    // Only the back wall is built, between the two rear corners.
                    WallLine(T, Tpl(kit.Wall, "woodwall"), new Vector3(-w / 2, 0, d / 2), new Vector3(w / 2, 0, d / 2), 2.6f);
                    // Roof overhangs 0.3 m on each side at a 30 degree pitch.
                    Roof(T, w + 0.6f, d + 0.6f, 2.6f, kit, 30f);
                    FefRealmDecor.Interior(T, w, d, "stable", r, rng, s.Burnt);
                    break;
                }
                case "keep":
                    // Keeps are stone towers on the shorter side of the footprint, with interior 1
                    // m smaller.
                    Tower(T, Mathf.Min(w, d), 13f, kit, s.Burnt, true);
                    FefRealmDecor.Interior(T, Mathf.Min(w, d) - 1f, Mathf.Min(w, d) - 1f, "keep", r, rng, s.Burnt);
                    break;
                case "gatehouse": Gatehouse(T, w, d, kit, s.Burnt); break;
                default:
                    // Round buildings on tower sites are built as 18 m stone towers with a door.
                    if (s.Round && r.Site.Layout == "tower")   // round buildings on tower sites become towers
                    {
                        float rw = Mathf.Min(w, d);
                        Tower(T, rw, 18f, kit, s.Burnt, true, true);
                        FefRealmDecor.Interior(T, rw - 1.2f, rw - 1.2f, s.Module, r, rng, s.Burnt);
                        break;
                    }
                    // houses/halls: the lowest ground under the walls sets the plinth depth
                    float wallH = s.Module == "hall" || s.Module == "temple" || s.Module == "tavern" ? 4f : s.Module == "longhouse" ? 3.2f : 2.6f;
                    float lo = float.MaxValue;
                    var corners = new[] {
                        new Vector3(-w / 2, 0, -d / 2), new Vector3(w / 2, 0, -d / 2),
                        new Vector3(w / 2, 0, d / 2), new Vector3(-w / 2, 0, d / 2),
                        new Vector3(0, 0, -d / 2)   // doorway midpoint
};
                    // Corners are turned by the structure's rotation before sampling, so the
                    // lowest ground under the real walls sets the plinth depth.
                    foreach (var c in corners)
                    {
                        var wc = rot * c;
                        lo = Mathf.Min(lo, inst.Ground((float)s.X + wc.x, (float)s.Z + wc.z));
                    }
                    // Point 0.9 m in front of the doorway.
                    var door = rot * new Vector3(0, 0, -d / 2 - 0.9f);
                    // Plinth depth from floor height down to the lowest point; zero on stilts.
                    s_plinth = stilts ? 0f : Mathf.Max(0, segBase - lo);
                    // The step height is how far the floor, 0.12 above the base, stands over the
                    // ground in front of the door.
                    s_doorStep = stilts ? 0f : (segBase + 0.12f - inst.Ground((float)s.X + door.x, (float)s.Z + door.z));
                    CurStruct = s;
                    // House reads s_plinth, s_doorStep and CurStruct, so they must be set just
                    // before this call.
                    House(T, w, d, wallH, kit, s.Burnt, rng, s.Module);
                    // Reset so the next structure does not inherit these values.
                    CurStruct = null; s_plinth = 0f; s_doorStep = 0f;
                    // Stilts reach from the floor down to the ground at the centre.
                    if (stilts) Stilts(T, w, d, segBase - inst.Ground((float)s.X, (float)s.Z), kit);
                    break;
            }
        }

        /// <summary>Build a wall between two points from repeated pieces scaled to fit;
        /// keep below 1 drops pieces at random.</summary>
        public static void WallLine(Transform T, RealmTpl t, Vector3 a, Vector3 b, float height, float keep = 1f, RealmRng rng = null, bool worldSpace = false)
        {
            // A missing template or a run shorter than 0.3 m builds nothing.
            if (t == null) return;
            // Height difference between the ends is ignored; the run is measured in plan.
            var v = b - a; v.y = 0;
            float length = v.magnitude;   // plan length
            if (length < 0.3f) return;
            // The longer horizontal grid side is taken as the piece's length along the wall.
            var g = t.G; bool along = g.size.x >= g.size.z;
            float u = Mathf.Max(0.5f, along ? g.size.x : g.size.z);   // u: along the wall
            float v2 = Mathf.Max(0.25f, g.size.y);
            // Whole pieces, stretched to fit exactly; 7 m with 2 m pieces gives 4 columns each
            // scaled 0.875.
            int cols = Mathf.Max(1, Mathf.RoundToInt(length / u));
            float du = length / (cols * u);
            // Courses likewise; 2.6 m with 1 m pieces gives 3 courses each scaled 0.867.
            int rows = Mathf.Max(1, Mathf.RoundToInt(height / v2));
            float dv = height / (rows * v2);
            // Faces along the run; pieces long on x get an extra 90 degrees so their length lies
            // along it.
            var rot = Quaternion.LookRotation(v.normalized) * Quaternion.Euler(0, along ? 90 : 0, 0);
            // The stretch goes on the piece's length axis and the height scale on y.
            var sc = along ? new Vector3(du, dv, 1f) : new Vector3(1f, dv, du);
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    if (keep < 1f && rng != null)
                    {
                        // A base piece is dropped only when two draws both exceed keep, so the
                        // bottom course survives more often than upper ones.
                        bool gone = j > 0 ? rng.F() > keep : rng.F() > keep && rng.F() > keep;   // the base course gets a second chance
                        if (gone) continue;
                    }
                    // Each piece sits at its column centre, each course stacked on the scaled
                    // course height.
                    var local = a + v * ((i + 0.5f) / cols) + Vector3.up * (j * v2 * dv);
                    // With worldSpace the end points are already world positions; otherwise they
                    // are local to T.
                    if (worldSpace) PlaceGrid(t, local, rot, sc, T);
                    else PlaceGrid(t, T.TransformPoint(local), T.rotation * rot, sc, T);
                }
        }

        /// <summary>Floor grid spanning w x d, scaled to fit.</summary>
        public static void Floor(Transform T, float w, float d, RealmTpl t, float y, float keep, RealmRng rng)
        {
            // Nothing is laid without a template.
            if (t == null) return;
            var g = t.G;
            // Tile size from the grid bounds, at least 0.5 m.
            float su = Mathf.Max(0.5f, g.size.x), sv = Mathf.Max(0.5f, g.size.z);
            // Whole tiles scaled to fit; 6 m with 2 m tiles gives 3 tiles at scale 1.
            int U = Mathf.Max(1, Mathf.RoundToInt(w / su)), V = Mathf.Max(1, Mathf.RoundToInt(d / sv));
            var sc = new Vector3(w / (U * su), 1f, d / (V * sv));
            for (int i = 0; i < U; i++)
                for (int j = 0; j < V; j++)
                {
                    // With keep below 1 and a stream, tiles are dropped at random.
                    if (keep < 1f && rng != null && rng.F() > keep) continue;
                    var local = new Vector3(-w / 2 + (i + 0.5f) * w / U, y, -d / 2 + (j + 0.5f) * d / V);
                    var s = Vector3.Scale(t.Go.transform.localScale, sc);
                    // If the snap points form a flat layer, their height marks the walking
                    // surface.
                    var snaps = t.Snap && t.S.size.y < 0.3f;   // flat snap points mark the deck surface
                    // Otherwise the top of the grid bounds is the surface.
                    var c = new Vector3(g.center.x, snaps ? t.S.center.y : g.max.y, g.center.z);
                    // The surface point is moved onto the requested local height y.
                    var pos = T.TransformPoint(local) - T.rotation * Vector3.Scale(c, s);   // deck surface at y
                    var go = UnityEngine.Object.Instantiate(t.Go, T);
                    go.transform.SetPositionAndRotation(pos, T.rotation);
                    go.transform.localScale = s;
                    go.SetActive(true);
                    Built++;
                }
        }

        /// <summary>Stone skirt around a house floor, from just above the floor level down to
        /// depth below it, outside faces only, so no daylight shows under the walls.</summary>
        private static void Plinth(Transform T, float w, float d, float depth)
        {
            // Needs a stone material; without one no plinth is built.
            var m = MainMaterial(Tpl("stone_wall_1x1", "stone_floor_2x2"));
            if (m == null) return;
            // Runs from 0.12 above the floor base down 0.3 past the plinth depth.
            float top = 0.12f, bot = -depth - 0.3f;
            // Set 5 cm outside the footprint so it hides the gap under the walls.
            float hx = w / 2 + 0.05f, hz = d / 2 + 0.05f;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            var pts = new[] { new Vector3(-hx, 0, -hz), new Vector3(hx, 0, -hz), new Vector3(hx, 0, hz), new Vector3(-hx, 0, hz) };
            for (int i = 0; i < 4; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % 4];
                float len = (b - a).magnitude;
                int q = v.Count;
                v.Add(new Vector3(a.x, bot, a.z)); v.Add(new Vector3(b.x, bot, b.z));
                v.Add(new Vector3(b.x, top, b.z)); v.Add(new Vector3(a.x, top, a.z));
                // UVs are metres divided by 2, so the texture tiles every 2 m.
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(len / 2, 0));
                uv.Add(new Vector2(len / 2, (top - bot) / 2)); uv.Add(new Vector2(0, (top - bot) / 2));
                // One winding per face.
                t.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
            }
            var mesh = new Mesh { name = "realm_plinth" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("plinth");
            go.transform.SetParent(T, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            // Counts as one object.
            Built++;
        }

        private static void House(Transform T, float w, float d, float wallH, RKit kit, bool burnt, RealmRng rng, string module)
        {
            var wallT = Tpl(kit.Wall, "woodwall");
            var floorT = Tpl(kit.Floor, "wood_floor");
            // Bay size from the wall piece's longer horizontal side, at least 1 m; 2 m without a
            // wall template.
            float u = wallT != null ? Mathf.Max(1f, Mathf.Max(wallT.G.size.x, wallT.G.size.z)) : 2f;
            // the plan is whole wall bays, at least two each way
            w = Mathf.Max(u * 2f, Mathf.Round(w / u) * u);
            d = Mathf.Max(u * 2f, Mathf.Round(d / u) * u);
            // Walls are never lower than 2.6 m.
            wallH = Mathf.Max(wallH, 2.6f);
            // a smithy's walls rise over its forge and smelter
            if (module == "smithy")
                foreach (var name in new[] { "forge", "smelter" })
                {
                    var fr = Tpl(name);
                    // The wall rises to 0.6 m over the taller of forge and smelter.
                    if (fr != null) wallH = Mathf.Max(wallH, fr.B.size.y + 0.6f);
                }
            // Burnt floors keep about half their tiles.
            Floor(T, w, d, floorT, 0.12f, burnt ? 0.5f : 1f, rng);
            if (!burnt) Plinth(T, w, d, s_plinth);     // no daylight under the floor
            // front wall split around the doorway
            var p = new[] { new Vector3(-w / 2, 0, -d / 2), new Vector3(w / 2, 0, -d / 2),
                            new Vector3(w / 2, 0, d / 2), new Vector3(-w / 2, 0, d / 2) };
            // Burnt walls keep fewer pieces and reach half height.
            float wk = burnt ? 0.45f : 1f;
            float hw = burnt ? wallH * 0.5f : wallH;
            // Bays across the front; a door is only cut when there are at least two.
            int un = Mathf.Max(1, Mathf.RoundToInt(w / u));
            if (un >= 2)
            {
                // Half the door gap: half a bay, at most 1.1 m; 6 m wide with 2 m bays gives 1 m,
                // a 2 m opening.
                float h = Mathf.Min(w / un / 2, 1.1f);
                WallLine(T, wallT, p[0], new Vector3(-h, 0, -d / 2), hw, wk, rng);
                WallLine(T, wallT, new Vector3(h, 0, -d / 2), p[1], hw, wk, rng);
                // lintel beams over the doorway
                string bm = kit.Beam != null && (kit.Beam.Contains("_26") || kit.Beam.Contains("_45")) ? "wood_beam" : kit.Beam;
                var beamT = Tpl(bm, "wood_beam");
                if (beamT != null && !burnt)
                {
                    var g = beamT.B;
                    bool along = g.size.x >= g.size.z;
                    // Beam length along the gap, at least 0.3 m.
                    float s = Mathf.Max(0.3f, along ? g.size.x : g.size.z);   // slot length along the gap
                    int cols = Mathf.Max(1, Mathf.RoundToInt(2 * h / s));
                    float du = 2 * h / cols;
                    // Height scale so each beam is 0.3 m deep, ending at the wall top.
                    float f = 0.3f / Mathf.Max(0.05f, g.size.y);   // beams 0.3 m deep
                    for (int i = 0; i < cols; i++)
                    {
                        var local = new Vector3(-h + (i + 0.5f) * du, hw - 0.3f, -d / 2);
                        var go = PlaceBase(beamT, T.TransformPoint(local), T.rotation * Quaternion.Euler(0, along ? 0 : 90, 0), new Vector3(along ? du / s : 1f, f, along ? 1f : du / s), T);
                        // Beam colliders are removed so they cannot catch anyone going through the
                        // doorway.
                        foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);   // keep the doorway clear
                    }
                }
                if (!burnt)
                    try { FefDoor.Place(T, h, d, hw); } catch (Exception e) { Jotunn.Logger.LogWarning($"Realm Forge: door: {e.Message}"); }
                // a step in front of the door where the ground falls away
                if (s_doorStep > 0.25f && !burnt)
                {
                    var stepM = Tpl("stone_floor_2x2", "stone_floor");
                    if (stepM != null)
                    {
                        var st = new GameObject("step").transform;
                        st.SetParent(T, false);
                        st.localPosition = new Vector3(0, 0, -d / 2 - 0.8f);
                        // The step surface sits halfway between floor and ground, and spans the
                        // door's width.
                        Floor(st, 2 * h, 1.2f, stepM, 0.12f - s_doorStep / 2, 1f, null);
                    }
                }
            }
            WallLine(T, wallT, p[1], p[2], hw, wk, rng);
            WallLine(T, wallT, p[2], p[3], hw, wk, rng);
            WallLine(T, wallT, p[3], p[0], hw, wk, rng);

            var poleT = Tpl(kit.Pole, "wood_pole");
            if (poleT != null)
                foreach (var c in p)
                    PlaceBase(poleT, T.TransformPoint(c), T.rotation, new Vector3(1, wallH / Mathf.Max(0.5f, poleT.B.size.y), 1), T);

            // The roof base is lowered by 0.3 times the pitch tangent so its 0.3 m overhang meets
            // the wall top; at 33 degrees that is about 0.19 m.
            if (!burnt) { float rp = module is "temple" or "hall" ? 40f : 33f; Roof(T, w + 0.6f, d + 0.6f, wallH - 0.3f * Mathf.Tan(rp * Mathf.Deg2Rad) + 0.02f, kit, rp); }

            // interior
            FefRealmDecor.Ceil = hw;   // lamps/tables respect the wall height
            try { FefRealmDecor.Interior(T, w, d, module, Current, rng, burnt); }
            finally { FefRealmDecor.Ceil = 99f; }
            // a yard in front of intact houses
            if (!burnt && (module == "house" || module == "house_large")
                && Current?.Site?.Layout != "stilts"
                && (CurInst == null || CurStruct == null || !OnStilts(CurInst, CurStruct)))   // no yard off a stilt house
                FefRealmDecor.Yard(T, w, d, rng);
        }

        /// <summary>Gabled roof: two sloped faces, gable ends in the wall material and a ridge cap.</summary>
        public static void Roof(Transform T, float w, float d, float wallTop, RKit kit, float pitch)
        {
            // The gable falls back to the roof material when no wall material is found.
            var roofT = Tpl(kit.Roof, "wood_roof");
            var gableT = Tpl(kit.Wall, "woodwall");
            var rm = MainMaterial(roofT);
            var gm = MainMaterial(gableT) ?? rm;
            // Without a roof material no roof is made.
            if (rm == null) return;
            bool alongZ = d >= w;                   // ridge runs along the longer side
            float span = alongZ ? w : d;            // across-ridge footprint size
            float along = alongZ ? d : w;
            // Ridge height above the wall top; a 6.6 m span at 33 degrees gives about 2.14 m.
            float h = span / 2 * Mathf.Tan(pitch * Mathf.Deg2Rad);

            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            void Quad(Vector3 a, Vector3 b2, Vector3 c, Vector3 d2, float u1, float v1)
            {
                // Each face is added twice with opposite windings so it shows from above and
                // below.
                for (int k = 0; k < 2; k++)   // both windings: seen from above and below
                {
                    int q = v.Count;
                    v.Add(a); v.Add(b2); v.Add(c); v.Add(d2);
                    uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(u1, 0));
                    uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(0, v1));
                    tri.AddRange(k == 0 ? new[] { q, q + 2, q + 1, q, q + 3, q + 2 } : new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                }
            }
            // (across the ridge, along the ridge, height) -> local point
            Vector3 P(float across, float at, float height) => alongZ ? new Vector3(across, height, at) : new Vector3(at, height, across);

            // Slope length, used for the UV height.
            float slope = Mathf.Sqrt(span * span / 4f + h * h);
            float hs = span / 2f, ha = along / 2f, ridge = wallTop + h;
            // Left and right roof faces, each from eave to ridge, UVs in 2 m units.
            Quad(P(-hs, -ha, wallTop), P(-hs, ha, wallTop), P(0, ha, ridge), P(0, -ha, ridge), along / 2f, slope / 2f);
            Quad(P(hs, ha, wallTop), P(hs, -ha, wallTop), P(0, -ha, ridge), P(0, ha, ridge), along / 2f, slope / 2f);
            var m = new Mesh { name = "realm_roof" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            var roof = new GameObject("roof");
            roof.transform.SetParent(T, false);
            roof.AddComponent<MeshFilter>().sharedMesh = m;
            roof.AddComponent<MeshRenderer>().sharedMaterial = rm;
            roof.layer = LayerMask.NameToLayer("static_solid");
            // The roof gets a collider from its own mesh.
            roof.AddComponent<MeshCollider>().sharedMesh = m;

            // gable ends, just inside the roof's overhang
            var gv = new List<Vector3>(); var guv = new List<Vector2>(); var gt = new List<int>();
            float tan = Mathf.Tan(pitch * Mathf.Deg2Rad);
            // Gables reach the eave less 3 cm and stay 0.3 m inside the overhang.
            float eave = wallTop + 0.3f * tan - 0.03f;
            float gx = hs - 0.3f;
            // Gables start 0.4 m below the wall top to hide the seam.
            float gBot = wallTop - 0.4f;
            foreach (float y in new[] { -ha + 0.3f, ha - 0.3f })
                for (int k = 0; k < 2; k++)
                {
                    int q = gv.Count;
                    // Five points: two bottom corners, two eave points and the ridge tip.
                    gv.Add(P(-gx, y, gBot)); gv.Add(P(gx, y, gBot)); gv.Add(P(gx, y, eave));
                    gv.Add(P(0, y, ridge - 0.03f)); gv.Add(P(-gx, y, eave));
                    guv.Add(new Vector2(0, 0)); guv.Add(new Vector2(span / 2f, 0));
                    guv.Add(new Vector2(span / 2f, (eave - gBot) / 2f)); guv.Add(new Vector2(span / 4f, (ridge - gBot) / 2f));
                    guv.Add(new Vector2(0, (eave - gBot) / 2f));
                    gt.AddRange(k == 0
                        ? new[] { q, q + 1, q + 2, q, q + 2, q + 3, q, q + 3, q + 4 }
                        : new[] { q, q + 2, q + 1, q, q + 3, q + 2, q, q + 4, q + 3 });
                }
            var gmesh = new Mesh { name = "realm_gable" };
            gmesh.SetVertices(gv); gmesh.SetUVs(0, guv); gmesh.SetTriangles(gt, 0);
            gmesh.RecalculateNormals();
            var gables = new GameObject("gables");
            gables.transform.SetParent(T, false);
            gables.AddComponent<MeshFilter>().sharedMesh = gmesh;
            gables.AddComponent<MeshRenderer>().sharedMaterial = gm;

            // ridge cap where the slopes meet
            var rv = new List<Vector3>(); var ruv = new List<Vector2>(); var rt = new List<int>();
            // Cap strips 0.35 m wide lifted 5 cm, sloping down at the roof pitch.
            float cap = 0.35f, lift = 0.05f;
            float drop = cap * Mathf.Sin(pitch * Mathf.Deg2Rad);
            float reach = cap * Mathf.Cos(pitch * Mathf.Deg2Rad);
            foreach (float side in new[] { -1f, 1f })
                for (int k = 0; k < 2; k++)
                {
                    int q = rv.Count;
                    // The cap runs 5 cm past each end of the roof.
                    rv.Add(P(0, -ha - 0.05f, ridge + lift));
                    rv.Add(P(0, ha + 0.05f, ridge + lift));
                    rv.Add(P(side * reach, ha + 0.05f, ridge + lift - drop));
                    rv.Add(P(side * reach, -ha - 0.05f, ridge + lift - drop));
                    ruv.Add(new Vector2(0, 0)); ruv.Add(new Vector2(along / 2f, 0));
                    ruv.Add(new Vector2(along / 2f, 0.2f)); ruv.Add(new Vector2(0, 0.2f));
                    rt.AddRange(k == 0 ? new[] { q, q + 1, q + 2, q, q + 2, q + 3 } : new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
                }
            // Triangular end caps close each end of the cap.
            foreach (float end in new[] { -ha - 0.05f, ha + 0.05f })
                for (int k = 0; k < 2; k++)
                {
                    int q = rv.Count;
                    rv.Add(P(-reach, end, ridge + lift - drop));
                    rv.Add(P(reach, end, ridge + lift - drop));
                    rv.Add(P(0, end, ridge + lift));
                    rv.Add(P(0, end, ridge - 0.12f));
                    ruv.Add(new Vector2(0, 0)); ruv.Add(new Vector2(0.3f, 0));
                    ruv.Add(new Vector2(0.15f, 0.1f)); ruv.Add(new Vector2(0.15f, 0));
                    rt.AddRange(k == 0 ? new[] { q, q + 2, q + 1, q, q + 3, q + 2 } : new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                }
            var rmesh = new Mesh { name = "realm_ridge" };
            rmesh.SetVertices(rv); rmesh.SetUVs(0, ruv); rmesh.SetTriangles(rt, 0);
            rmesh.RecalculateNormals(); rmesh.RecalculateBounds();
            var ridgeGo = new GameObject("ridge");
            ridgeGo.transform.SetParent(T, false);
            ridgeGo.AddComponent<MeshFilter>().sharedMesh = rmesh;
            // Beam or ridge-piece material first, roof material as fallback.
            ridgeGo.AddComponent<MeshRenderer>().sharedMaterial = MainMaterial(Tpl(kit.Beam, "wood_beam", kit.Ridge, "wood_roof_top")) ?? rm;
            // Counts roof, gables and ridge as three objects.
            Built += 3;
        }

        private static void Tower(Transform T, float w, float h, RKit kit, bool burnt, bool stone, bool door = false)
        {
            // Stone towers try the stone wall first, then the kit wall.
            var wallT = Tpl(stone ? "stone_wall_2x1" : kit.Wall, kit.Wall, "woodwall");
            float u = wallT != null ? Mathf.Max(1f, Mathf.Max(wallT.G.size.x, wallT.G.size.z)) : 2f;
            // Square side snapped to whole bays, at least two.
            w = Mathf.Max(u * 2f, Mathf.Round(w / u) * u);   // whole bays, as in House
            // Burnt towers are 55% of their height.
            if (burnt) h *= 0.55f;
            var c = new[] { new Vector3(-w / 2, 0, -w / 2), new Vector3(w / 2, 0, -w / 2), new Vector3(w / 2, 0, w / 2), new Vector3(-w / 2, 0, w / 2) };
            // with a door, the front side becomes two stubs and a wall course above the gap
            for (int i = door ? 1 : 0; i < 4; i++) WallLine(T, wallT, c[i], c[(i + 1) % 4], h, burnt ? 0.6f : 1f, new RealmRng(T.name, "t" + i));
            if (door)
            {
                // Door half-width: half a bay, at least 1 m.
                float gw = Mathf.Max(1f, u * 0.5f);
                WallLine(T, wallT, c[0], new Vector3(-gw, 0, -w / 2), h, burnt ? 0.6f : 1f, new RealmRng(T.name, "t0a"));
                WallLine(T, wallT, new Vector3(gw, 0, -w / 2), c[1], h, burnt ? 0.6f : 1f, new RealmRng(T.name, "t0b"));
                float bh = Mathf.Max(0.5f, wallT != null ? wallT.G.size.y : 1f);
                // Rounds 2.5 m up to the next whole course; 1 m courses give 3 m and 2 m courses
                // give 4 m.
                float bcap = bh * Mathf.Ceil(2.5f / bh);   // first whole course above 2.5 m
                // Fills above the door gap up to the tower top.
                WallLine(T, wallT, new Vector3(-gw, bcap, -w / 2), new Vector3(gw, bcap, -w / 2), Mathf.Max(0.5f, h - bcap), burnt ? 0.6f : 1f, new RealmRng(T.name, "t0c"));
            }
            // Ground floor at 0.1 m.
            Floor(T, w, w, Tpl("stone_floor_2x2", kit.Floor), 0.1f, 1f, null);
            if (!burnt)
            {
                // Intact towers get a deck at the top.
                Floor(T, w, w, Tpl(stone ? "stone_floor_2x2" : kit.Floor, kit.Floor), h, 1f, null);
                var fence = Tpl("stone_wall_1x1", kit.Fence, "wood_fence");
                for (int i = 0; i < 4; i++)
                    WallLine(T, fence, c[i] + Vector3.up * h, c[(i + 1) % 4] + Vector3.up * h, 1f, 0.75f, new RealmRng(T.name, "b" + i));
                var torch = Tpl("piece_walltorch", "piece_groundtorch_wood");
                // One torch at the top centre.
                if (torch != null) PlaceBase(torch, T.TransformPoint(new Vector3(0, h + 0.1f, 0)), T.rotation, Vector3.one, T);
            }
        }

        private static void Gatehouse(Transform T, float w, float d, RKit kit, bool burnt)
        {
            var wallT = Tpl("stone_wall_2x1", kit.Wall);
            // Intact 7 m, burnt 4 m.
            float hgt = burnt ? 4f : 7f;
            foreach (var side in new[] { -1f, 1f })
            {
                var a = new Vector3(side * w / 2, 0, -d / 2);
                var b = new Vector3(side * w / 2, 0, d / 2);
                WallLine(T, wallT, a, b, hgt);
                // short wings inward
                WallLine(T, wallT, a, a + new Vector3(-side * w * 0.3f, 0, 0), hgt);
                WallLine(T, wallT, b, b + new Vector3(-side * w * 0.3f, 0, 0), hgt);
            }
            if (!burnt)
            {
                // masonry above the passage at both ends, floor over it
                WallLine(T, wallT, new Vector3(-w / 2, hgt - 2, -d / 2), new Vector3(w / 2, hgt - 2, -d / 2), 2f);
                WallLine(T, wallT, new Vector3(-w / 2, hgt - 2, d / 2), new Vector3(w / 2, hgt - 2, d / 2), 2f);
                // Deck on top of the passage.
                Floor(T, w, d, Tpl("stone_floor_2x2", kit.Floor), hgt, 1f, null);
                var torch = Tpl("piece_walltorch", "piece_groundtorch_wood");
                if (torch != null) foreach (var side in new[] { -1f, 1f })
                        PlaceBase(torch, T.TransformPoint(new Vector3(side * (w / 2 - 0.6f), 2.2f, -d / 2 - 0.3f)), T.rotation * Quaternion.Euler(0, 180, 0), Vector3.one, T);
            }
        }

        internal static void Tent(Transform T, float w, float d)
        {
            // Tents always use the wood kit.
            var kit = FefRealmData.Kits["wood"];
            var pole = Tpl(kit.Pole, "wood_pole");
            if (pole != null)
                foreach (var sx in new[] { -d / 2 + 0.3f, d / 2 - 0.3f })
                    PlaceBase(pole, T.TransformPoint(new Vector3(0, 0, sx)), T.rotation, new Vector3(1, 2.2f / Mathf.Max(0.5f, pole.B.size.y), 1), T);
            // A low, steep roof starting 0.2 m up forms the tent.
            Roof(T, w, d, 0.2f, kit, 48f);
        }

        private static void Wreck(Transform T, Vector3 centre, Quaternion rot, float w, float d, RealmRng rng)
        {
            // Long wrecks use the longship, short ones the karve, with a raft as last resort.
            var t = Tpl(d > 12f ? "VikingShip" : "Karve", "Karve", "Raft");
            if (t == null) return;
            // Sunk 1.2 m, tilted up to 8 degrees forward or back and rolled 12 to 28 degrees.
            PlaceBase(t, centre + Vector3.down * 1.2f, rot * Quaternion.Euler((float)rng.Range(-8, 8), 0,
                (float)rng.Range(12, 28)), Vector3.one, T);
        }

        private static void Dock(Instance inst, Transform T, Vector3 centre, Quaternion rot, float w, float d, RKit kit)
        {
            // Deck at the dock's floor height.
            Floor(T, w, d, Tpl(kit.Floor, "wood_floor"), 0, 1f, null);
            var pole = Tpl(kit.Pole, "wood_pole");
            if (pole != null)
                for (float z = -d / 2; z <= d / 2 + 0.1f; z += 4)
                    // each post reaches down to the ground under it
                    foreach (var sx in new[] { -w / 2, w / 2 })
                    {
                        var wp = T.TransformPoint(new Vector3(sx, 0, z));
                        // Ground height under the post, converted through the anchor into world
                        // height.
                        float gy = inst.Anchor.y + inst.Ground(wp.x - inst.Anchor.x, wp.z - inst.Anchor.z);
                        // The post reaches 0.3 m below ground and 0.3 m above the deck, at least 1
                        // m long.
                        float hgt = Mathf.Max(1f, wp.y - gy + 0.3f);
                        PlaceBase(pole, new Vector3(wp.x, gy - 0.3f, wp.z), T.rotation,
                            new Vector3(1, hgt / Mathf.Max(0.5f, pole.B.size.y), 1), T);
                    }
        }

        /// <summary>Platform under house/dock: log stilts from the measured terrain to the floor.</summary>
        private static void Stilts(Transform T, float w, float d, float hgt, RKit kit)
        {
            var pole = Tpl(kit.Pole, "wood_pole");
            // Under 0.4 m there is no room for stilts.
            if (pole == null || hgt < 0.4f) return;
            foreach (var c in new[] { new Vector3(-w/2,0,-d/2), new Vector3(w/2,0,-d/2), new Vector3(w/2,0,d/2), new Vector3(-w/2,0,d/2) })
                PlaceBase(pole, T.TransformPoint(c) + Vector3.down * (hgt + 0.3f), T.rotation, new Vector3(1, (hgt + 0.4f) / Mathf.Max(0.5f, pole.B.size.y), 1), T);
        }

        /// <summary>
        /// One boardwalk section between two path points, 1.4 m above the water.
        /// </summary>
        private static void Boardwalk(Instance inst, double[] a, double[] b, RKit kit, Transform parent)
        {
            var plank = Tpl(kit.Floor, "wood_floor");
            if (plank == null) return;
            var pa = new Vector3((float)a[0], 0, (float)a[1]);
            var pb = new Vector3((float)b[0], 0, (float)b[1]);
            var run = pb - pa;
            float len = run.magnitude;
            // Sections shorter than 1 m are skipped.
            if (len < 1f) return;   // too short
            var go = new GameObject("boardwalk");
            go.transform.SetParent(parent, false);
            var mid = (pa + pb) / 2;
            // The deck sits 1.4 m above the water regardless of the ground under it.
            go.transform.SetPositionAndRotation(inst.Anchor + mid + Vector3.up * (inst.WaterY + 1.4f),
                Quaternion.LookRotation(run.normalized));
            // 2 m wide, the section's length long.
            Floor(go.transform, 2f, len, plank, 0, 1f, null);
        }

        internal static void Well(Transform T, RKit kit)
        {
            var ring = Tpl("stone_wall_1x1", kit.Fence);
            var cs = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1) };
            // A 2 by 2 m ring, 1 m high.
            for (int i = 0; i < 4; i++) WallLine(T, ring, cs[i], cs[(i + 1) % 4], 1f);
            var pole = Tpl(kit.Pole, "wood_pole");
            if (pole != null)
                foreach (var s in new[] { -1f, 1f })
                    PlaceBase(pole, T.TransformPoint(new Vector3(s, 0, 0)), T.rotation, new Vector3(1, 2.4f / Mathf.Max(0.5f, pole.B.size.y), 1), T);
            // A crossbeam at 2.3 m spans the posts.
            WallLine(T, Tpl(kit.Beam, "wood_beam"), new Vector3(-1.2f, 2.3f, 0), new Vector3(1.2f, 2.3f, 0), 0.3f);
        }

        private static void Market(Transform T, float w, float d, RKit kit, RealmRng rng)
        {
            var table = Tpl("piece_table", "piece_workbench");
            // Four stalls at 90 degree steps on an ellipse scaled to 30% of width and depth.
            for (int i = 0, n = 4; i < n; i++)
            {
                float a = i * Mathf.PI * 2 / n;
                var p = new Vector3(Mathf.Cos(a) * w * 0.3f, 0, Mathf.Sin(a) * d * 0.3f);
                var stall = new GameObject("stall");
                stall.transform.SetParent(T, false);
                stall.transform.localPosition = p;
                // Each stall is turned by its own angle.
                stall.transform.localRotation = Quaternion.Euler(0, -a * Mathf.Rad2Deg + 90, 0);
                // Each stall is a 3 by 2.4 m tent over a table.
                Tent(stall.transform, 3, 2.4f);
                if (table != null) PlaceBase(table, stall.transform.position, stall.transform.rotation, Vector3.one, stall.transform);
                FefRealmDecor.Stall(stall.transform, table, rng);
            }
        }

        private static void StoneRing(Transform T, float w, RealmRng rng)
        {
            var t = Tpl("stone_pillar", "HeathRockPillar", "rock1_mountain");
            if (t == null) return;
            // Eight stones 45 degrees apart on a circle of w / 2.4.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4;
                var p = new Vector3(Mathf.Cos(a) * w / 2.4f, 0, Mathf.Sin(a) * w / 2.4f);
                // 3.2 m tall, 1.4 wide, with a random yaw.
                PlaceBase(t, T.TransformPoint(p), T.rotation * Quaternion.Euler(0, (float)rng.Range(0, 360), 0),
                    new Vector3(1.4f, 3.2f / Mathf.Max(0.5f, t.B.size.y), 1.4f), T);
            }
        }

        private static void Monolith(Transform T, string label, RealmRng rng)
        {
            var t = Tpl("stone_pillar", "HeathRockPillar", "rock1_mountain");
            if (t == null) return;
            // one standing stone 5-7 m tall, or a fallen one for altars and fallen stones
            float gy = (float)rng.Range(5, 7) / Mathf.Max(0.5f, t.B.size.y);
            var lower = label.ToLowerInvariant();
            // Altars and fallen stones lie tipped 85 degrees on their side.
            bool fell = lower.Contains("altar") || lower.Contains("fallen");
            if (fell)
            {
                PlaceBase(t, T.TransformPoint(Vector3.zero), T.rotation * Quaternion.Euler(85, 0, 0),
                    new Vector3(2.4f, gy * 0.6f, 1.6f), T);
                return;
            }
            PlaceBase(t, T.TransformPoint(Vector3.zero), T.rotation * Quaternion.Euler(0, (float)rng.Range(0, 360), (float)rng.Range(-4, 4)),
                new Vector3(2.2f, gy, 2f), T);
        }

        private static void Mound(Transform T, float w, float d)
        {
            var arch = Tpl("stone_arch", "stone_wall_2x1");
            // An arch marks the front of the mound.
            if (arch != null) PlaceBase(arch, T.TransformPoint(new Vector3(0, 0, -d / 2)), T.rotation, Vector3.one, T);
            var rock = Tpl("rock1_mountain", "Rock_3");
            // A rock stretched to the footprint, flattened to at most 0.6 scale or 2.5 m tall.
            if (rock != null) PlaceBase(rock, T.TransformPoint(Vector3.zero), T.rotation, new Vector3(w / Mathf.Max(1f, rock.B.size.x), Mathf.Min(0.6f, 2.5f / Mathf.Max(0.5f, rock.B.size.y)), d / Mathf.Max(1f, rock.B.size.z)), T);
        }

        private static void Cave(Transform T, float w, float d)
        {
            var t = Tpl("Rock_4", "Rock_3", "rock4_forest");
            if (t == null) return;
            // two flanking rocks and a flat rock across the top as the lintel
            float s = 6f / Mathf.Max(1f, Mathf.Max(t.B.size.y, t.B.size.x));
            foreach (var sx in new[] { -1f, 1f })
                PlaceBase(t, T.TransformPoint(new Vector3(sx * w * 0.42f, -0.8f, 0)), T.rotation, Vector3.one * s, T);
            // Lintel sits just below the flank tops, at least 1.5 m up.
            float lintelY = Mathf.Max(1.5f, t.B.size.y * s - 0.8f - 0.35f);
            PlaceBase(t, T.TransformPoint(new Vector3(0, lintelY, 1.8f)), T.rotation * Quaternion.Euler(0, 90, 0),
                new Vector3(s * 1.3f, s * 0.6f, s), T);
            // a dark quad fills the opening
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's collider is removed so the opening can be walked into.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(T, false);
            go.transform.localPosition = new Vector3(0, 1.8f, 0.8f);
            go.transform.localScale = new Vector3(w * 0.45f, 3.6f, 1f);
            var sh = StandardShader();
            // A near-black material hides the inside of the opening; Standard with no gloss when
            // available.
            var m = sh != null ? new Material(sh) { color = new Color(0.015f, 0.012f, 0.01f, 1) }
                               : new Material(Shader.Find("Sprites/Default")) { color = new Color(0.02f, 0.02f, 0.02f, 1) };
            if (sh != null && m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>Stone bridge deck with railings, set at the ground height of its near end (at least 0.5 m).</summary>
        private static void Bridge(Instance inst, Transform T, Vector3 centre, Quaternion rot, float w, float d, RKit kit)
        {
            // The bridge root is moved to the ground height measured d/2 behind its centre on the
            // world z axis, at least 0.5 m.
            T.position = new Vector3(T.position.x, inst.Anchor.y +
                Mathf.Max(inst.Ground(centre.x - inst.Anchor.x, centre.z - inst.Anchor.z - d / 2), 0.5f), T.position.z);
            // Deck 0.2 m above the new root height.
            Floor(T, w, d, Tpl("stone_floor_2x2", kit.Floor), 0.2f, 1f, null);
            var rail = Tpl(kit.Fence, "wood_fence");
            // Railings along both long sides.
            WallLine(T, rail, new Vector3(-w / 2, 0.2f, -d / 2), new Vector3(-w / 2, 0.2f, d / 2), 1f);
            WallLine(T, rail, new Vector3(w / 2, 0.2f, -d / 2), new Vector3(w / 2, 0.2f, d / 2), 1f);
        }

        /// <summary>A perimeter wall run, laid in segments of about 4 m that follow the ground.</summary>
        private static void WallRun(Instance inst, RWall w, RKit kit, Transform parent)
        {
            var a = new Vector3((float)w.A[0], 0, (float)w.A[1]);
            var b = new Vector3((float)w.B[0], 0, (float)w.B[1]);
            bool stone = inst.Realm.Site.Kind == "castle" || inst.Realm.Site.Kind == "town";
            // Walls over 3 m are palisades, or stone in castles and towns; lower ones are fences.
            var t = w.H > 3
                ? Tpl(stone ? "stone_wall_4x2" : kit.Palisade, kit.Palisade, "stake_wall", "piece_sharpstakes", kit.Wall)
                : Tpl(kit.Fence, "wood_fence", kit.Wall);
            // Broken walls always use stone pieces.
            if (w.Broken) t = Tpl("stone_wall_2x1", kit.Wall);
            var run = b - a;
            float len = run.magnitude;
            // Segments of at most 4 m; 10 m gives 3 segments of 3.33 m.
            int segs = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
            var go = new GameObject("wall");
            go.transform.SetParent(parent, false);
            // Seeded from the start coordinates at one decimal, so the same wall breaks the same
            // way each time.
            var rng = new RealmRng(inst.Realm.Seed, "wall" + w.A[0].ToString("0.0") + w.A[1].ToString("0.0"));
            for (int i = 0; i < segs; i++)
            {
                var p0 = a + run * ((float)i / segs);
                var p1 = a + run * ((float)(i + 1) / segs);
                // Each segment sits at the lower ground of its two ends, so no gap shows under it.
                float y = Mathf.Min(inst.Ground(p0.x, p0.z), inst.Ground(p1.x, p1.z));
                // End points are world positions, so worldSpace is true.
                WallLine(go.transform, t, inst.Anchor + p0 + Vector3.up * y, inst.Anchor + p1 + Vector3.up * y, (float)w.H, w.Broken ? 0.55f : 1f, rng, true);
            }
        }

        /// <summary>One decor item of the layout.</summary>
        private static void Decor(Instance inst, RDecor d, RealmRng rng, Transform parent)
        {
            // Stones and rocks are kept 4.5 m clear of the gate spot.
            if ((d.T == "rubble" || d.T == "stone" || d.T == "rock" || d.T == "boulder") && NearGate(inst, d.X, d.Z, 4.5)) return;
            switch (d.T)
            {
                case "stone":
                {
                    var t = Tpl("stone_pillar", "HeathRockPillar");
                    if (t == null) return;
                    var q = d.Fallen ? Quaternion.Euler(80, (float)rng.Range(0, 360), 0) : Quaternion.Euler(0, (float)rng.Range(0, 360), 0);
                    // Stone-circle sites make the stones 2.2 times taller and about 1.48 times
                    // wider.
                    float k = inst.Realm.Site != null && inst.Realm.Site.Id == "stones" ? 2.2f : 1f;   // bigger on stone-circle sites
                    PlaceBase(t, inst.World(d.X, d.Z), q,
                        new Vector3(1.5f * Mathf.Sqrt(k), (float)d.S * 1.6f * k / Mathf.Max(0.5f, t.B.size.y), 1.5f * Mathf.Sqrt(k)), parent);
                    return;
                }
                case "rubble":
                {
                    var t = Tpl("Rock_3", "rock4_forest", "stone_wall_1x1");
                    if (t == null) return;
                    PlaceBase(t, inst.World(d.X, d.Z, -0.2f), Quaternion.Euler((float)rng.Range(0, 30), (float)rng.Range(0, 360), 0),
                        Vector3.one * (float)rng.Range(0.12, 0.3), parent);
                    return;
                }
                case "fire":
                {
                    var t = Tpl("fire_pit", "bonfire");
                    // Fire pits move to the nearest clear spot, matching the claim made at the
                    // start of BuildDetails.
                    if (t != null && ClearSpot(inst, d.X, d.Z, 1.8f, out var fx, out var fz))
                        PlaceBase(t, inst.World(fx, fz), Quaternion.identity, Vector3.one, parent);
                    return;
                }
                case "bigtree":
                {
                    var t = Tpl("Oak1", "Beech1");
                    if (t != null) PlaceBase(t, inst.World(d.X, d.Z, -0.3f), Quaternion.identity, Vector3.one * 1.8f, parent);
                    return;
                }
                case "ribbon":
                {
                    // a banner 5.5 m out from the centre, facing outward
                    var t = Tpl("piece_banner10", "piece_banner01");
                    if (t == null) return;
                    double dist = Math.Sqrt(d.X * d.X + d.Z * d.Z);
                    // The ribbon is moved onto a 5.5 m circle around the centre; an entry at the
                    // centre stays there.
                    double k = dist > 0.1 ? 5.5 / dist : 0;
                    float px = (float)(d.X * k), pz = (float)(d.Z * k);
                    if (!Room(px, pz, 0.4f, 0.5f)) return;
                    // A tiny forward term keeps the direction non-zero when the spot is the
                    // centre.
                    PlaceBase(t, inst.World(px, pz), Quaternion.LookRotation(new Vector3(px, 0, pz).normalized + Vector3.forward * 0.0001f),
                        Vector3.one * 0.8f, parent);
                    Claim(px, pz, 0.4f);
                    return;
                }
                case "wisp":
                {
                    var go = new GameObject("wisp");
                    go.transform.SetParent(parent, false);
                    // A bare light 1.5 m above ground.
                    go.transform.position = inst.World(d.X, d.Z, 1.5f);
                    var lt = go.AddComponent<Light>();
                    lt.color = new Color(0.7f, 0.95f, 1f);
                    lt.range = 6f;
                    lt.intensity = 1.6f;
                    return;
                }
                case "garden":
                {
                    var t = Tpl("Pickable_Mushroom_Magecap", "Pickable_Dandelion");
                    if (t != null) PlaceBase(t, inst.World(d.X, d.Z), Quaternion.identity, Vector3.one * 1.5f, parent);
                    return;
                }
                case "pier":
                {
                    // Piers need at least two points.
                    if (d.Poly == null || d.Poly.Count < 2) return;
                    for (int i = 0; i < d.Poly.Count - 1; i++)
                        Boardwalk(inst, d.Poly[i], d.Poly[i + 1], inst.Realm.Kit, parent);
                    return;
                }
                case "yard":
                {
                    // Yard half-size is half of S, at least 1.5 m.
                    float u = Mathf.Max(1.5f, (float)d.S * 0.5f);
                    var tree = Tpl("Beech_small1", "Birch1", "FirTree_small", "Bush01");
                    // The tree lands within half the yard half-size of the centre.
                    if (tree != null)
                        PlaceBase(tree, inst.World(d.X + rng.Range(-u, u) * 0.5, d.Z + rng.Range(-u, u) * 0.5, -0.2f),
                            Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one * (float)rng.Range(0.8, 1.1), parent);
                    var bush = Tpl("Bush01", "Bush02_en", "Pickable_Dandelion");
                    // One bush plus the whole part of a draw times 2.5.
                    int n = 1 + (int)(rng.F() * 2.5);
                    for (int i = 0; i < n && bush != null; i++)
                        PlaceBase(bush, inst.World(d.X + rng.Range(-u, u), d.Z + rng.Range(-u, u), -0.1f),
                            Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one * (float)rng.Range(0.6, 0.9), parent);
                    // sometimes a short fence along one side
                    var fence = Tpl("wood_fence", "piece_sharpstakes");
                    // Fences appear only when the draw is under 0.6.
                    if (fence == null || !(rng.F() < 0.6)) return;
                    // The fence follows the yard's angle or is turned 90 degrees from it.
                    float ang = (float)d.R + (rng.F() < 0.5 ? 0 : 90);
                    var fq = Quaternion.Euler(0, -ang, 0);
                    for (int i = -1; i <= 1; i++)
                    {
                        // Three fence pieces 2 m apart along one side, u from the centre.
                        var o = fq * new Vector3(i * 2f, 0, u);
                        PlaceBase(fence, inst.World(d.X + o.x, d.Z + o.z), fq, Vector3.one, parent);
                    }
                    return;
                }
                case "bones": case "weapon":
                {
                    // Only a quarter of draws leave a small rock behind.
                    if (!(rng.F() < 0.25)) return;
                    var t = Tpl("Rock_3");
                    if (t == null) return;
                    PlaceBase(t, inst.World(d.X, d.Z, -0.25f), Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one * 0.12f, parent);
                    return;
                }
                case "stair":
                {
                    var t = Tpl("stone_stair", "wood_stair");
                    // Stairs are sunk 1.4 m.
                    if (t != null) PlaceBase(t, inst.World(d.X, d.Z, -1.4f), Quaternion.identity, Vector3.one, parent);
                    return;
                }
            }
        }

        // ---------------- NPCs ----------------
        /// <summary>The realm's NPCs plus tavern regulars: indoors at their building, or in front of its door.</summary>
        private static void Npcs(Instance inst, Transform parent)
        {
            var r = inst.Realm;
            // A copy, so adding patrons does not change the realm's own NPC list.
            var npcs = new List<RNpc>(r.Npcs);
            // Patrons are only added when the culture is known; "common" is used when the realm
            // has none.
            if (r.Tavern != null && FefRealmData.Cultures.TryGetValue(r.Culture ?? "common", out var culture))
            {
                var prng = new RealmRng(r.Seed, "patrons");
                foreach (var trait in r.Tavern.Patrons)
                {
                    bool female = prng.Chance(0.5);
                    // Each patron gets a name and race from the patrons stream and is set at the
                    // first key's title.
                    npcs.Add(new RNpc
                    {
                        Name = prng.Pick<string>(female ? culture.F : culture.M),
                        Race = prng.Pick<string>(FefRealmData.Races),
                        Role = "regular", Trait = trait, Want = "", Secret = "",
                        At = r.Keys[0].Title,
                    });
                }
            }
            // Counts how many NPCs each building already holds, keyed by label.
            var perHouse = new Dictionary<string, int>();
            for (int i = 0; i < npcs.Count; i++)
            {
                var n = npcs[i];
                // An NPC whose At matches no label goes to the first structure.
                var s = r.Layout.Structs.FirstOrDefault(x => x.Label == n.At) ?? r.Layout.Structs.FirstOrDefault();
                if (s == null) continue;
                if (Indoors.Contains(s.Module))
                {
                    perHouse.TryGetValue(s.Label ?? "", out int k);
                    perHouse[s.Label ?? ""] = k + 1;
                    float w = (float)s.W, dd = (float)s.D;
                    // the first one stands at the back as host, the others fill the room
                    float yaw = k == 0 ? 90f : i * 67 % 360;
                    var local = k == 0
                        ? new Vector3(-w / 2f + 1.1f, 0, dd / 2f - 3.6f)
                        : new Vector3((k % 2 == 0 ? 1 : -1) * (0.3f + k % 3 * 0.9f), 0, -dd / 2f + 2.2f + k / 2 * 2.1f);
                    if (k > 0 && s.Module == "tavern")
                    {
                        var seats = TavernSeats(w, dd);
                        if (seats.Count > 0)
                        {
                            // In taverns the others take a bench seat, offset by the NPC index so
                            // patrons spread over the seats.
                            var seat = seats[(k - 1 + i) % seats.Count];
                            local = new Vector3(seat.x, 0, seat.z);
                            yaw = seat.y;
                        }
                    }
                    var q = Quaternion.Euler(0, -(float)s.Rot, 0);
                    // Sitting needs a bench seat facing exactly ±90 degrees and townsfolk models.
                    bool seated = k > 0 && s.Module == "tavern" && FefTownsfolk.On && !FefTownsfolk.NotAPerson(n.Role)
                        && Mathf.Abs(Mathf.Abs(yaw) - 90f) < 1f;
                    // Moves the seated figure 0.55 m onto the bench.
                    if (seated) local.x += yaw > 0f ? 0.55f : -0.55f;
                    var p = new Vector3((float)s.X, 0, (float)s.Z) + q * local;
                    // Floor height plus 0.12, plus the bench seat height when seated.
                    var pos = inst.Anchor + new Vector3(p.x, StructY(inst, s) + 0.12f + (seated ? FefGameTavern.SeatHeight("piece_bench01", 0.42f) : 0f), p.z);
                    var rot = q * Quaternion.Euler(0, yaw, 0);
                    var go = Folk(n, r, i, pos, rot, parent, seated);
                    // Without a townsfolk model, a vanilla model is used; none at all skips this
                    // NPC.
                    if (go == null)
                    {
                        var t = PickNpcModel(n, i);
                        if (t == null) continue;
                        go = PlacePivot(t, pos, rot, Vector3.one * 0.95f, parent);
                    }
                    // The host is the keeper when the realm has a tavern or the building is one.
                    SetupNpc(go, pos, n, r, i, k == 0 && (r.Tavern != null || s.Module == "tavern"));
                }
                else
                {
                    bool stilts = OnStilts(inst, s);
                    // Outside NPCs stand 1.6 m in front of the door, alternating 0.4 m further in;
                    // on stilts 1.2 m inside the front edge.
                    var local = stilts
                        ? new Vector3(0, 0, -(float)s.D / 2f + 1.2f)
                        : new Vector3(0, 0, -(float)s.D / 2f - 1.6f + i % 2 * 0.4f);
                    var q = Quaternion.Euler(0, -(float)s.Rot, 0);
                    var p = new Vector3((float)s.X, 0, (float)s.Z) + q * local;
                    var pos = inst.World(p.x, p.z);
                    // On stilts they are raised to the platform floor.
                    if (stilts) pos.y = Mathf.Max(pos.y, inst.Anchor.y + StructY(inst, s) + 0.12f);
                    // Facing out from the door.
                    var rot = q * Quaternion.Euler(0, 180, 0);
                    var go = Folk(n, r, i, pos, rot, parent);
                    if (go == null)
                    {
                        var t = PickNpcModel(n, i);
                        if (t == null) continue;
                        go = PlacePivot(t, pos, rot, Vector3.one * 0.95f, parent);
                    }
                    SetupNpc(go, pos, n, r, i, false);
                }
            }
        }

        /// <summary>Seats on the benches around the tavern tables: x, yaw, z.</summary>
        private static List<Vector3> TavernSeats(float w, float d)
        {
            var seats = new List<Vector3>();
            Vector2 bar;
            foreach (var t in FefRealmDecor.TavernTables(w, d, out bar))
            {
                // Two seats per table, 1.75 m either side, facing the table and offset 0.5 m along
                // it.
                seats.Add(new Vector3(t.x - 1.75f, 90f, t.y + 0.5f));
                seats.Add(new Vector3(t.x + 1.75f, -90f, t.y - 0.5f));
            }
            // Long taverns get bar seats unless the games module is on.
            if (d > 10f && !FefGames.On)
            {
                seats.Add(new Vector3(bar.x, 180f, bar.y + 1.7f));
                seats.Add(new Vector3(bar.x - 1.7f, 90f, bar.y));
            }
            return seats;
        }

        private static GameObject Folk(RNpc n, Realm r, int i, Vector3 pos, Quaternion rot, Transform parent, bool seated = false)
        {
            // Null means the caller should use a vanilla model.
            if (!FefTownsfolk.On || FefTownsfolk.NotAPerson(n.Role)) return null;
            // The look is built from name, race, role, culture, seed and index.
            var look = FefTownsfolk.LookFor(n.Name, n.Race, n.Role, r.Culture, r.Seed, "npc" + i + "|" + n.Name, n.Role == "regular", FefHire.Tier());
            // The chosen look is stored on the NPC record.
            n.Look = look;
            return FefTownsfolk.Make(look, pos, rot, parent, seated);
        }

        /// <summary>Fallback model: a vanilla trader, or the bog witch for witches, hags, druids and herbalists.</summary>
        private static RealmTpl PickNpcModel(RNpc n, int i)
        {
            string role = (n.Role ?? "").ToLowerInvariant();
            // Magic roles prefer the bog witch model.
            bool wild = role.Contains("witch") || role.Contains("hag") || role.Contains("druid") || role.Contains("herbalist");
            // Others alternate between the two traders by the parity of index plus name length.
            bool even = (i + n.Name.Length) % 2 == 0;
            if (wild) return Tpl("BogWitch", "Hildir", "Haldor");
            return even ? Tpl("Hildir", "Haldor") : Tpl("Haldor", "Hildir");
        }

        private static void SetupNpc(GameObject go, Vector3 pos, RNpc n, Realm r, int i, bool keeper)
        {
            go.name = "npc_" + n.Name;
            var col = go.AddComponent<CapsuleCollider>();
            col.height = 1.9f;
            col.radius = 0.45f;
            // The capsule centre is given in the object's local space, so it sits 0.95 m above the
            // placed position even when the model is scaled or turned.
            col.center = go.transform.InverseTransformPoint(pos + Vector3.up * 0.95f);
            go.layer = LayerMask.NameToLayer("character_net");
            var npc = go.AddComponent<FefRealmNpc>();
            npc.Npc = n;
            npc.Realm = r;
            npc.Index = i;
            // Keeper when told so or when the role names a keeper, trader or host.
            npc.Keeper = keeper || Regex.IsMatch(n.Role ?? "", "keeper|innkeeper|alewife|mead-wife|brewmaster|trader|host");
        }

        // ---------------- lights, ceiling, gate ----------------
        /// <summary>Lamps in front of key structures; underground realms also get scattered blue glows.</summary>
        private static void Lights(Instance inst, Transform parent)
        {
            var r = inst.Realm;
            bool deep = r.AnchorMode == "deep";
            int n = 0;
            // Lamps for key structures only, at most 8.
            foreach (var s in r.Layout.Structs.Where(x => x.Key > 0 && !x.Ghost))
            {
                var q = Quaternion.Euler(0, -(float)s.Rot, 0);
                // 1.2 m in front of the front face and 2.6 m up.
                var p = new Vector3((float)s.X, 0, (float)s.Z) + q * new Vector3(0, 0, -(float)s.D / 2f - 1.2f);
                var go = new GameObject("lamp");
                go.transform.SetParent(parent, false);
                go.transform.position = inst.World(p.x, p.z, 2.6f);
                var lt = go.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.color = new Color(1f, 0.72f, 0.42f);
                // Deep realms get longer, brighter lamps.
                lt.range = deep ? 18f : 9f;
                lt.intensity = deep ? 1.6f : 1.1f;
                lt.shadows = LightShadows.None;
                if (++n >= 8) break;
            }
            if (!deep) return;
            var rng = new RealmRng(r.Seed, "lights");
            for (int i = 0; i < 10; i++)
            {
                double a = rng.Range(0, Math.PI * 2);
                // The square root spreads uniform draws evenly over the disc's area, up to 90% of
                // the radius.
                double rad = Math.Sqrt(rng.F()) * r.Layout.R * 0.9;
                var go = new GameObject("glow");
                go.transform.SetParent(parent, false);
                go.transform.position = inst.World(Math.Cos(a) * rad, Math.Sin(a) * rad, 4f);
                var lt = go.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.color = new Color(0.45f, 0.7f, 1f);
                lt.range = 26f;
                lt.intensity = 1.3f;
                lt.shadows = LightShadows.None;
            }
        }

        /// <summary>A rocky dome over underground realms.</summary>
        private static void Ceiling(Instance inst, Transform parent)
        {
            var m = MainMaterial(Tpl("Rock_4", "Rock_3", "rock4_forest"));
            if (m == null) return;
            // Dome 5% wider than the play radius, rising 38 m above a 4 m base.
            float rad = inst.Radius * 1.05f, top = 38f;
            int segs = 48, rows = 10;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int j = 0; j <= rows; j++)
                for (int k = 0; k <= segs; k++)
                {
                    float f = (float)j / rows;
                    float a = k * Mathf.PI * 2f / segs;
                    // Ring radius shrinks with the cosine and height grows with the sine, from the
                    // rim at the bottom row to the top at the last.
                    float ring = rad * Mathf.Cos(f * Mathf.PI / 2f);
                    float y = top * Mathf.Sin(f * Mathf.PI / 2f) + 4f;
                    // Perlin bumps push each vertex outward and down by up to 5 m for a rocky
                    // look.
                    float bump = Mathf.PerlinNoise(k * 0.4f, j * 0.4f) * 5f;
                    v.Add(new Vector3(Mathf.Cos(a) * (ring + bump), y - bump, Mathf.Sin(a) * (ring + bump)));
                    uv.Add(new Vector2(k * 0.5f, j * 0.5f));
                }
            for (int j = 0; j < rows; j++)
                for (int k = 0; k < segs; k++)
                {
                    int a = j * (segs + 1) + k, b = a + 1, c = a + segs + 1, dd = c + 1;
                    t.AddRange(new[] { a, b, c, b, dd, c });
                }
            var mesh = new Mesh { name = "realm_ceiling" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("ceiling");
            go.transform.SetParent(parent, false);
            // Placed at the anchor, matching the realm's local origin.
            go.transform.position = inst.Anchor;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>The way out: a portal piece (or a plain cylinder) behind the entry with a trigger sphere.</summary>
        private static void Gate(Instance inst, Transform parent)
        {
            var t = Tpl("portal_wood", "portal");
            // 0.6 m below the entry, at ground level.
            var at = inst.Entry + Vector3.down * 0.6f;
            GameObject go;
            // The gate stands 3 m south of the entry, the spot claimed at the start of
            // BuildDetails.
            if (t != null) go = PlaceBase(t, at + new Vector3(0, 0, -3f), Quaternion.identity, Vector3.one, parent);
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.transform.SetParent(parent, false);
                // A plain cylinder stands in when no portal piece exists.
                go.transform.position = at + new Vector3(0, 1f, -3f);
            }
            var sc = go.AddComponent<SphereCollider>();
            sc.radius = 1.6f;
            // The sphere is centred 1.4 m above the gate spot, converted into the object's local
            // space.
            sc.center = go.transform.InverseTransformPoint(at + new Vector3(0, 1.4f, -3f));
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            go.name = "realm_gate";
            // The gate holds the realm key.
            go.AddComponent<FefRealmGate>().Key = inst.Key;
        }
    }
}
