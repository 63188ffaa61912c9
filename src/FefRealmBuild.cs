/*
 * Keeps stripped, inactive copies of ZNetScene prefabs as realm templates, measures their local
 * bounds, and instantiates them into the world either by pivot or by the centre of their bounds'
 * bottom face. Template lookup runs from Tpl through MakeTpl into Strip and LocalBounds, and s_tpl
 * caches both hits and misses, so each name is resolved once. Anchors for realms come from
 * server-published values when present. Otherwise, slots below RingSlots sit on a fixed ring, and
 * higher slots take spots from SafeSpots, which samples the world generator's heights and is
 * cached per generator. MakeInstance then pairs a realm with its anchor and a seeded ground height
 * function. Every placement call bumps Built and, while audit recording is on, notes the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Builds realm shells from stripped copies of the prefabs the client's
    /// ZNetScene supplies, and picks where each realm stands in the world.
    /// </summary>
    public static partial class FefRealmBuild
    {
        /// <summary>
        /// Template cache keyed by prefab name. A null value marks a name that failed, so Tpl skips
        /// it without asking ZNetScene again.
        /// </summary>
        static readonly Dictionary<string, RealmTpl> s_tpl = new Dictionary<string, RealmTpl>();
        /// <summary>
        /// Names already reported missing, so each one is logged only the first time it fails.
        /// </summary>
        static readonly HashSet<string> s_missing = new HashSet<string>();
        /// <summary>
        /// Inactive parent for all template clones, created on first use by Holder.
        /// </summary>
        static GameObject s_holder;

        /// <summary>
        /// Incremented once by each of Inst, PlacePivot, PlaceBase and PlaceGrid for every object
        /// they instantiate.
        /// </summary>
        public static int Built;
        public static Realm Current;
        public static IEnumerable<string> Missing { get { return s_missing; } }
        public static int TemplateCount { get { return s_tpl.Count; } }

        static Transform Holder()
        {
            // Unity's == also reports a destroyed object as null, so a new holder is made if the
            // old one was destroyed.
            if (s_holder == null)
            {
                s_holder = new GameObject("FEF_RealmTemplates");
                // Because the holder is inactive, every clone under it is inactive in the
                // hierarchy, so the clones stay hidden and their components don't start.
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder.transform;
        }

        /// <summary>First name in the list the running client's
        /// ZNetScene can actually supply; null if none can.</summary>
        public static RealmTpl Tpl(params string[] names)
        {
            // Names are tried in order. For example, Tpl("a", "b") where "a" is cached as null and
            // "b" exists returns b's template.
            foreach (string n in names)
            {
                // Null or empty names are passed over and never cached.
                if (string.IsNullOrEmpty(n)) continue;
                RealmTpl hit;
                if (s_tpl.TryGetValue(n, out hit))
                {
                    if (hit != null) return hit;
                    continue;
                }
                hit = MakeTpl(n);
                // The result is stored even when null, so a name the scene lacks is looked up only
                // once.
                s_tpl[n] = hit;
                if (hit != null) return hit;
            }
            return null;
        }

        static RealmTpl MakeTpl(string name)
        {
            // With no ZNetScene the name counts as missing, and Tpl caches that null just as for
            // an absent prefab.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                if (s_missing.Add(name))
                {
                    Jotunn.Logger.LogInfo("Realm Forge: no prefab named " + name + " (skipped)");
                }
                return null;
            }
            // The prefab is switched off while it is cloned so the copy starts inactive. The
            // finally block restores the prefab's own flag even if Instantiate throws.
            bool wasActive = prefab.activeSelf;
            GameObject clone;
            try
            {
                prefab.SetActive(false);
                clone = UnityEngine.Object.Instantiate(prefab, Holder());
            }
            finally
            {
                prefab.SetActive(wasActive);
            }
            clone.name = "tpl_" + name;
            // The stored copy sits at the holder's origin with no rotation.
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // Strip runs before measuring, so the bounds include the new-state wear pieces and lit
            // fireplace objects it switches on.
            Strip(clone);

            RealmTpl t = new RealmTpl();
            t.Go = clone;
            t.Name = name;
            // B is the mesh box in the clone's own space, as computed by LocalBounds.
            t.B = LocalBounds(clone);

            // The box around the "snappoint" markers, in the template's own
            // space, is kept when any of its sides exceeds the door lane depth.
            bool found = false;
            Bounds snapB = new Bounds();
            // The true argument includes inactive children, which is needed because the whole
            // clone is inactive.
            foreach (Transform s in clone.GetComponentsInChildren<Transform>(true))
            {
                if (s == clone.transform) continue;
                if (!s.CompareTag("snappoint")) continue;
                // Converting to the root's local space puts this box in the same space as B.
                Vector3 p = clone.transform.InverseTransformPoint(s.position);
                if (!found) { snapB = new Bounds(p, Vector3.zero); found = true; }
                else snapB.Encapsulate(p);
            }
            // With DoorLaneIn at 0.3, snap points spread 0.2 by 0 by 0.25 are dropped, while
            // points spread 2 m along x are kept. A single snap point has zero size and is never
            // kept.
            if (found && (snapB.size.x > FefRealmBuild.DoorLaneIn ||
                          snapB.size.y > FefRealmBuild.DoorLaneIn ||
                          snapB.size.z > FefRealmBuild.DoorLaneIn))
            {
                t.S = snapB;
                t.Snap = true;
            }
            return t;
        }

        /// <summary>Shows the new state of wear pieces, lights fireplaces,
        /// and removes scripts, joints and rigidbodies from a template.</summary>
        public static void Strip(GameObject go)
        {
            // Each wear piece is left showing only its new model.
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (w.m_worn != null) w.m_worn.SetActive(false);
                if (w.m_broken != null) w.m_broken.SetActive(false);
                if (w.m_new != null) w.m_new.SetActive(true);
            }
            // Fireplaces show their lit, full state.
            foreach (Fireplace pit in go.GetComponentsInChildren<Fireplace>(true))
            {
                GameObject[] hot = new GameObject[]
                    { pit.m_enabledObject, pit.m_enabledObjectHigh, pit.m_fullObject };
                foreach (GameObject g in hot)
                {
                    if (g != null)
                    {
                        g.SetActive(true);
                    }
                }
                GameObject[] cold = new GameObject[]
                    { pit.m_emptyObject, pit.m_halfObject, pit.m_enabledObjectLow };
                foreach (GameObject g in cold)
                {
                    // Skipping m_fullObject keeps the full model shown if a prefab reuses it as
                    // one of the cold objects.
                    if (g != null && g != pit.m_fullObject)
                    {
                        g.SetActive(false);
                    }
                }
                if (pit.m_playerBaseObject != null) pit.m_playerBaseObject.SetActive(false);
            }
            // Scripts are destroyed with DestroyImmediate so they are gone before the template is
            // measured or copied. The null check skips entries Unity already reports as destroyed.
            UnityEngine.MonoBehaviour[] mbs = go.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
            for (int i = mbs.Length - 1; i >= 0; i--)
            {
                if (mbs[i] != null) UnityEngine.Object.DestroyImmediate(mbs[i]);
            }
            // Joints go before rigidbodies because a Joint requires a Rigidbody on its object, and
            // Unity will not remove a component another one depends on.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(j);
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            // Audio sources are kept but will not start playing when a copy is activated.
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
                a.playOnAwake = false;
        }

        /// <summary>
        /// Returns the box, in go's own space, around the eight corners of every active LOD0 mesh.
        /// A model with no such mesh gets a 1 m cube resting on the origin, spanning y 0 to 1.
        /// </summary>
        internal static Bounds LocalBounds(GameObject go)
        {
            Transform root = go.transform;
            // Renderers of LOD1 and beyond are skipped so the lower-detail
            // shells don't stretch the bounds.
            HashSet<Renderer> skip = new HashSet<Renderer>();
            foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lg.GetLODs();
                // Starting at index 1 leaves LOD0's renderers out of the skip set.
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null) skip.Add(r);
            }
            bool has = false;
            Bounds b = new Bounds();
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                // A MeshFilter counts only when a MeshRenderer sits on the same object.
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null || skip.Contains(mr)) continue;
                // Only meshes whose objects are active up to the root count.
                if (!ActiveUnder(mf.transform, root)) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign. For example,
                // i = 5 (binary 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Going through world space and back brings each child's scale and rotation
                    // into the root's space, while the root's own pose cancels out.
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!has) { b = new Bounds(p, Vector3.zero); has = true; }
                    else b.Encapsulate(p);
                }
            }
            foreach (SkinnedMeshRenderer sr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sr.sharedMesh == null || skip.Contains(sr) || !ActiveUnder(sr.transform, root)) continue;
                // Skinned meshes use the renderer's localBounds in place of the mesh bounds.
                Bounds mb = sr.localBounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = root.InverseTransformPoint(sr.transform.TransformPoint(corner));
                    if (!has) { b = new Bounds(p, Vector3.zero); has = true; }
                    else b.Encapsulate(p);
                }
            }
            if (!has) b = new Bounds(Vector3.up * 0.5f, Vector3.one);
            return b;
        }

        /// <summary>
        /// Checks activeSelf from t up to, but not including, root. The root's own flag is ignored,
        /// which matters because template clones are inactive.
        /// </summary>
        static bool ActiveUnder(Transform t, Transform root)
        {
            // If root is not an ancestor of t, the walk goes all the way to the scene root.
            for (Transform c = t; c != null && c != root; c = c.parent)
                if (!c.gameObject.activeSelf) return false;
            return true;
        }

        // -------------------------------------------------------------
        // Placement.
        // -------------------------------------------------------------

        public static GameObject Inst(RealmTpl t, Vector3 pos, Quaternion rot,
            Vector3 scale, Transform parent,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            // Places by pivot in the same way as PlacePivot; only the audit mode label differs.
            return InstAs(t, pos, rot, scale, parent, "inst", file, who);
        }

        /// <summary>
        /// Clones the template under parent at the given world pose. scale multiplies the
        /// template's own local scale component by component. noteAt lets the audit record a point
        /// other than pos.
        /// </summary>
        static GameObject InstAs(RealmTpl t, Vector3 pos, Quaternion rot,
            Vector3 scale, Transform parent, string mode, string file, string who,
            Vector3? noteAt = null)
        {
            GameObject g = UnityEngine.Object.Instantiate(t.Go, parent);
            g.transform.SetPositionAndRotation(pos, rot);
            g.transform.localScale = Vector3.Scale(t.Go.transform.localScale, scale);
            // Clones of an inactive template start inactive, so the copy has to be switched on.
            g.SetActive(true);
            Built++;
            if (FefRealmAudit.Recording) FefRealmAudit.Note(g, t, mode, noteAt ?? pos, file, who);
            return g;
        }

        public static GameObject PlaceBase(RealmTpl t, Vector3 baseCentre,
            Quaternion rot, Vector3 scale, Transform parent,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            Vector3 sc = Vector3.Scale(t.Go.transform.localScale, scale);
            // basePt is the centre of B's bottom face. For example, B with centre (0,2,1) and
            // min.y 0 gives basePt (0,0,1); at scale 2 with no rotation, pos = baseCentre -
            // (0,0,2), so that point lands on baseCentre.
            Vector3 basePt = new Vector3(t.B.center.x, t.B.min.y, t.B.center.z);
            // The offset is scaled and then rotated, matching how the transform maps local points
            // into the world.
            Vector3 pos = baseCentre - rot * Vector3.Scale(basePt, sc);
            GameObject g = UnityEngine.Object.Instantiate(t.Go, parent);
            g.transform.SetPositionAndRotation(pos, rot);
            g.transform.localScale = sc;
            g.SetActive(true);
            Built++;
            if (FefRealmAudit.Recording) FefRealmAudit.Note(g, t, "base", baseCentre, file, who);
            return g;
        }

        /// <summary>Places a model by the local origin it was authored
        /// around rather than by its footprint. For models with geometry
        /// hanging below the origin plane, which PlaceBase would bury.</summary>
        public static GameObject PlacePivot(RealmTpl t, Vector3 pos,
            Quaternion rot, Vector3 scale, Transform parent,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            return InstAs(t, pos, rot, scale, parent, "pivot", file, who);
        }

        /// <summary>As PlaceBase, but pinned by the template's G bounds
        /// rather than its B bounds.</summary>
        public static GameObject PlaceGrid(RealmTpl t, Vector3 baseCentre,
            Quaternion rot, Vector3 scale, Transform parent,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            // Uses the same placement arithmetic as PlaceBase, with G in place of B.
            Bounds gb = t.G;
            Vector3 sc = Vector3.Scale(t.Go.transform.localScale, scale);
            Vector3 basePt = new Vector3(gb.center.x, gb.min.y, gb.center.z);
            GameObject g = UnityEngine.Object.Instantiate(t.Go, parent);
            g.transform.SetPositionAndRotation(baseCentre - rot * Vector3.Scale(basePt, sc), rot);
            g.transform.localScale = sc;
            g.SetActive(true);
            Built++;
            if (FefRealmAudit.Recording) FefRealmAudit.Note(g, t, "grid", baseCentre, file, who);
            return g;
        }

        // -------------------------------------------------------------
        // Anchors and shells.
        // -------------------------------------------------------------

        /// <summary>The server-published anchor for the key if there is one,
        /// otherwise the anchor computed for the slot.</summary>
        public static Vector3 AnchorOf(string key, int slot, string mode)
        {
            Vector3 a;
            // A null key skips the server lookup and goes straight to the computed anchor.
            return key != null && ServerAnchors.TryGetValue(key, out a) ? a : AnchorFor(slot, mode);
        }

        /// <summary>
        /// Slots below this number use the ring; slots at or above it try SafeSpots first.
        /// </summary>
        public const int RingSlots = 48;
        public static readonly Dictionary<string, Vector3> ServerAnchors =
            new Dictionary<string, Vector3>();
        /// <summary>Bumped whenever the anchors may have changed.</summary>
        public static int AnchorVersion = 1;

        /// <summary>
        /// Drops the cached safe spots and the server anchors, then bumps AnchorVersion so anchors
        /// are worked out again for the next world.
        /// </summary>
        public static void ResetWorld()
        {
            s_safe = null;
            s_safeFor = null;
            ServerAnchors.Clear();
            AnchorVersion++;
        }

        public static Vector3 AnchorFor(int slot, string mode)
        {
            // Height by mode: "edge" gives 31, "deep" gives 3600, and any other mode gives 2500.
            float y = mode == "edge" ? 31f : mode == "deep" ? 3600f : 2500f;
            if (slot >= RingSlots)
            {
                List<Vector2> det = SafeSpots();
                // For example, slot 50 takes SafeSpots index 2. A slot past the end of the list
                // falls through to the ring formula.
                int i = slot - RingSlots;
                if (i < det.Count) return new Vector3(det[i].x, y, det[i].y);
            }
            // No safe spot for this slot: fall back to the ring.
            double th = slot * 0.1308996938995747 + 0.03;
            float ring = 10200f;
            return new Vector3((float)(Math.Cos(th) * ring), y, (float)(Math.Sin(th) * ring));
        }

        /// <summary>True when the point lies beyond the limit from either of
        /// the two centres 4000 m north and south of the origin.</summary>
        public static bool OddRegion(float x, float z, float margin = 0f)
        {
            // The ceiling is 11880 m, and margin pulls the limit in. For example, (0, 8000) with
            // margin 0 is 12000 m from (0, -4000), so the check returns true.
            const float ceiling = 9200f + 680f + 2000f;
            float lim = ceiling - margin;
            Vector2 c = new Vector2(x, z + 4000f);
            if (c.magnitude > lim) return true;
            c = new Vector2(x, z - 4000f);
            return c.magnitude > lim;
        }

        static List<Vector2> s_safe;
        static WorldGenerator s_safeFor;
        public const int SafeSlotCount = 64;

        /// <summary>Realm spots in the current world, cached per world
        /// generator.</summary>
        public static List<Vector2> SafeSpots()
        {
            WorldGenerator wg = WorldGenerator.instance;
            // The cached list is reused when there is no generator at all, or when the generator
            // is the same one it was computed for.
            if (s_safe != null && (wg == null || ReferenceEquals(wg, s_safeFor))) return s_safe;
            List<Vector2> ok = new List<Vector2>();
            // Without a generator and without a cache, an empty list is returned and not cached,
            // so a later call tries again.
            if (wg == null) return ok;
            // A studio session has no realm spots.
            if (FefStudio.On) return ok;
            // Grid candidates between 2500 m and 9000 m from the centre,
            // clear of the odd regions, outermost first.
            List<Vector2> c = new List<Vector2>();
            // 400 m steps from -9200 to 9200 give 47 by 47 candidate points.
            for (float z = -9200f; z <= 9200f; z += 400f)
                for (float x = -9200f; x <= 9200f; x += 400f)
            {
                Vector2 p = new Vector2(x, z);
                // A margin of 900 means a point must lie within 10980 m of both centres.
                if (p.magnitude <= 9000f && p.magnitude >= 2500f && !OddRegion(x, z, 900f)) c.Add(p);
            }
            // Rounding the magnitude groups equal radii, and the x then y ordering fixes the order
            // within each group.
            c = c.OrderByDescending(v => Mathf.Round(v.magnitude)).ThenBy(v => v.x).ThenBy(v => v.y).ToList();
            // Open sea: low at the centre and on rings of 100, 200 and 300 m.
            bool Sea(Vector2 p)
            {
                // The centre must be at or below 24, and all 48 ring samples at or below 26.
                if (wg.GetHeight(p.x, p.y) > 24f) return false;
                foreach (float rad in new float[] { 100f, 200f, 300f })
                    for (int k = 0; k < 16; k++)
                    {
                        float ang = k * Mathf.PI * 2f / 16f;
                        if (wg.GetHeight(p.x + Mathf.Cos(ang) * rad,
                                         p.y + Mathf.Sin(ang) * rad) > 26f) return false;
                    }
                return true;
            }
            // Spots stay at least 1350 m apart.
            bool Room(Vector2 p) => !ok.Any(q => (q - p).magnitude < 1350f);
            int isle = 0;
            foreach (Vector2 p in c)
            {
                // Both passes stop at 64 spots.
                if (ok.Count >= SafeSlotCount) break;
                if (Room(p) && Sea(p)) { ok.Add(p); isle++; }
            }
            // Dry ground joins only when the open sea runs out.
            foreach (Vector2 p in c)
            {
                if (ok.Count >= SafeSlotCount) break;
                if (Room(p)) ok.Add(p);
            }
            s_safe = ok;
            s_safeFor = wg;
            // The bump tells holders of older anchors that the spot list has changed.
            AnchorVersion++;
            Jotunn.Logger.LogInfo("Realm Forge: " + ok.Count + " realm spots inside the world's normal biomes (" + isle + " over open sea)");
            return ok;
        }

        static Shader s_standard;
        static string s_groundShader;

        // -------------------------------------------------------------
        // Instances.
        // -------------------------------------------------------------

        public static Instance BuildShell(string key, Realm r, int slot)
        {
            // The instance is made first, so the shell objects are built against its anchor and
            // ground functions.
            Instance inst = MakeInstance(key, r, slot);
            BuildShellObjects(inst);
            return inst;
        }

        public static Instance MakeInstance(string key, Realm r, int slot)
        {
            Instance inst = new Instance();
            inst.Key = key;
            inst.Realm = r;
            inst.Anchor = AnchorOf(key, slot, r.AnchorMode);
            inst.Sea = r.AnchorMode == "edge";
            RLayout L = r.Layout;
            float layoutR = (float)L.R;
            // For example, a layout R of 80 gives a radius of 100.
            inst.Radius = layoutR * 1.25f;
            inst.WaterY = inst.Sea ? -1f : -0.75f;
            // The two noise offsets, each in 0 to 1000, are drawn from a RealmRng built from the
            // realm's seed and the label "ground".
            RealmRng rng = new RealmRng(r.Seed, "ground");
            float ox = (float)rng.Range(0d, 1000d);
            float oz = (float)rng.Range(0d, 1000d);
            // ease is four times Radius divided by GroundCells. For example, Radius 100 gives
            // about 3.64 m.
            float ease = 2f * (2f * inst.Radius / GroundCells);
            List<RDecor> mounds = L.Decor.Where(d => d.T == "mound").ToList();
            // Each cliff entry holds a z line and a kind: kind 0 is a low step and kind 1 is a
            // cliff. Entries of any other kind are ignored.
            List<float> steps = L.Cliffs.Where(cl => cl[1] == 0d).Select(cl => (float)cl[0]).ToList();
            List<float> cliffs = L.Cliffs.Where(cl => cl[1] == 1d).Select(cl => (float)cl[0]).ToList();
            inst.GroundRaw = (x, z) =>
            {
                // Perlin noise sampled at 0.035 per metre, shifted and scaled to plus or minus 0.3
                // m.
                float h = (Mathf.PerlinNoise(ox + x * 0.035f, oz + z * 0.035f) - 0.5f) * 0.6f;
                foreach (float cz in cliffs)
                    h += 7f * Smooth01((z - cz) / ease + 0.5f) + (z > cz ? Mathf.Min(6f, (z - cz) * 0.25f) : 0f);
                foreach (float sz in steps)
                    h += 2.5f * Smooth01((z - sz) / ease + 0.5f);
                foreach (RDecor m in mounds)
                {
                    float dist = new Vector2(x - (float)m.X, z - (float)m.Z).magnitude;
                    // Each mound is a cone 3.5 m high at its centre, falling linearly to zero at
                    // its radius.
                    if (dist < m.R) h += 3.5f * (1f - dist / (float)m.R);
                }
                // Water replaces every height computed above it.
                if (L.IsWater(x, z)) h = inst.Sea ? -3.5f : -1.6f;
                float rad = new Vector2(x, z).magnitude;
                // Sea realms sink 0.6 m per metre beyond 96% of the radius; land realms add
                // nothing. For example, Radius 100 at distance 100 drops 2.4 m.
                if (rad > inst.Radius * 0.96f)
                    h -= inst.Sea ? (rad - inst.Radius * 0.96f) * 0.6f : 0f;
                return h;
            };
            // GroundFn captures inst and reads MeshHeight from it.
            inst.GroundFn = (x, z) => MeshHeight(inst, x, z);
            return inst;
        }

        public static Instance CurInst;

        public static RStruct CurStruct;

        public static RStruct WallOwner;

        static readonly List<Vector3> s_occ = new List<Vector3>();

        static readonly HashSet<string> SkipProps = new HashSet<string>
        {
            "Ship_moor", "piece_sign", "stone_arch", "treasure_loot_chest",
            "surtling_cauldron", "dvergr_mage_chair", "pole_light",
            "treefort", "Hildir_camp", "castle_tower_floor", "stone_floor_2x2",
            "wood_floor", "FY_RuneTimeTree",
            "portal_wood", "banner01_carpet", "fortress_torch",
            "fortress_shieldwall", "barrel01",
            "dvergr_ruins_archside",
            "portalbeam", "portal_small", "Rock_5", "escape_rope",
        };

        static float s_plinth;
        static float s_doorStep;
        static readonly string[] Indoors = { "tavern", "longhouse", "hall", "temple", "chapel", "keep", "smithy" };
        /// <summary>
        /// DoorLaneIn is also the snap box size MakeTpl must exceed before it keeps a snap box.
        /// </summary>
        public const float DoorLaneHalf = 0.95f;
        public const float DoorLaneOut = 2.4f;
        public const float DoorLaneIn = 0.3f;
        static readonly HashSet<string> NotHouse = new HashSet<string> { "tent", "tent_large", "wagon", "wreck", "dock", "well", "market", "stones",
            "monolith", "mound", "cave", "bridge", "ruin_room", "tower", "tower_small", "stable", "keep", "gatehouse" };
        /// <summary>
        /// Cells across the ground. MakeInstance uses this number to set the width of the cliff and
        /// step bands.
        /// </summary>
        public const int GroundCells = 110;

        static Instance s_pensFor;
        static List<FefPenAnimals.Pen> s_pens;

        public static readonly Dictionary<string, float> BaseDy = new Dictionary<string, float>();
        public static readonly HashSet<string> BasePivot = new HashSet<string>();
        public static readonly Dictionary<string, string> BaseKeep =
            new Dictionary<string, string> { { "rumoured_hold", "cairn_base" } };
        public static readonly HashSet<string> SettledNames = new HashSet<string>();

        public static Vector3 SettledAt;
        public static float SettledTilt;
        public static float SettledDrop;

        public const float SteepDeg = 35f;
        public const float SettleRigidDrop = 0.35f;
        public const float SettleRigidSearch = 3f;

        /// <summary>
        /// Matches names ending in an underscore, an optional letter (optionally preceded by v) and
        /// a number from 01 to 06, such as "_03", "_b04" or "_va02".
        /// </summary>
        static readonly Regex SmallName = new Regex(@"_(v?[a-z])?0[1-6]$",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches "mushroom_", then two lowercase words joined by an underscore, then a two-digit
        /// number, such as "mushroom_red_cap_01".
        /// </summary>
        static readonly Regex UprightName = new Regex(@"^mushroom_[a-z]+_[a-z]+_\d{2}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Both step tables map Stone_CornerPillar to Stone_Pillar. The low table differs from this
        /// one only in sending FY_RealmRock_6 to its "_steep" variant.
        /// </summary>
        public static readonly Dictionary<string, string[]> StepRockPrefabs = new Dictionary<string, string[]>
        {
            { "Stone_RoadWedge",    new string[] { "Stone_RoadWedge" } },
            { "Stone_CornerStair",  new string[] { "Stone_CornerStair" } },
            { "Stone_CornerPillar", new string[] { "Stone_Pillar" } },
            { "FY_RealmRock_6",     new string[] { "FY_RealmRock_6" } },
        };

        public static readonly Dictionary<string, string[]> StepLowRockPrefabs = new Dictionary<string, string[]>
        {
            { "Stone_RoadWedge",    new string[] { "Stone_RoadWedge" } },
            { "Stone_CornerStair",  new string[] { "Stone_CornerStair" } },
            { "Stone_CornerPillar", new string[] { "Stone_Pillar" } },
            { "FY_RealmRock_6",     new string[] { "FY_RealmRock_6_steep" } },
        };

        public static int StepLines, StepBare;
        public static readonly Dictionary<string, int> StepBareWhy = new Dictionary<string, int>();

        public const float StepRoadClear = 3.3f;
        public const float StepStructMargin = 1.2f;

        /// <summary>
        /// Thirteen offsets: the centre, four at 2.2 m along the axes, four diagonals at 2.2 m on
        /// each axis, then four at 3.4 m along the axes.
        /// </summary>
        static readonly Vector2[] StepTries = new Vector2[]
        {
            new Vector2(0f, 0f), new Vector2(2.2f, 0f), new Vector2(-2.2f, 0f),
            new Vector2(0f, 2.2f), new Vector2(0f, -2.2f),
            new Vector2(2.2f, 2.2f), new Vector2(-2.2f, 2.2f), new Vector2(2.2f, -2.2f), new Vector2(-2.2f, -2.2f),
            new Vector2(3.4f, 0f), new Vector2(-3.4f, 0f), new Vector2(0f, 3.4f), new Vector2(0f, -3.4f),
        };

        public const float StepPieceClear = 0.9f;

        static readonly List<StepRock> s_stepRocks = new List<StepRock>();
    }
}
