/*
 * Registers a hammer build piece cloned from a table prefab once vanilla prefabs are available,
 * and attaches the portal behaviour to it. On Start each portal dresses its table with a map quad
 * fitted to the visible top, three candles and a flickering light. All portals share one map
 * texture and material, rebuilt only when a key made from the realm records, their discovery flags
 * and the campaign step changes, or when MapDirty is set. Update refreshes the material every
 * three seconds while the local player is within 40 metres, and using the table opens the world
 * map in portal mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// Portal build piece. A map table: press E, pick a name off the world map,
    /// and you are there.
    public static class FefRealmPortalPiece
    {
        public const string PrefabName = "FEF_RealmPortal";
        /// <summary>
        /// Name of the prefab actually cloned; it keeps its default until a registration succeeds.
        /// </summary>
        public static string BaseName = "piece_table";
        /// <summary>
        /// Set only after the piece and its English strings were added; any exception leaves it
        /// false.
        /// </summary>
        public static bool Registered;

        public static void Init() { PrefabManager.OnVanillaPrefabsAvailable += Register; }

        private static void Register()
        {
            // Unsubscribing first makes registration run once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // The map table. Prefer the crafted table, whose top we cover with the map.
                string basePrefab = PrefabManager.Instance.GetPrefab("piece_table") != null
                                       ? "piece_table" : "piece_table_oak";
                PieceConfig cfg = new PieceConfig
                {
                    Name = "$fef_realmportal",
                    Description = "$fef_realmportal_desc",
                    PieceTable = "Hammer",
                    Category = "Misc",
                    CraftingStation = "piece_workbench",
                    Requirements = new[]
                    {
                        new RequirementConfig("FineWood", 8, 0, true),
                        new RequirementConfig("Resin", 6, 0, true),
                        new RequirementConfig("GreydwarfEye", 4, 0, true),
                        new RequirementConfig("SurtlingCore", 1, 0, true),
                    },
                };
                CustomPiece piece = new CustomPiece(PrefabName, basePrefab, cfg);
                // With no usable base prefab there is nothing to attach to, so the piece is
                // skipped with a warning.
                if (piece.PiecePrefab == null)
                {
                    Jotunn.Logger.LogWarning("RealmForge Portal: no " + basePrefab);
                    return;
                }
                piece.PiecePrefab.AddComponent<FefRealmPortal>();

                Piece p = piece.PiecePrefab.GetComponent<Piece>();
                if (p != null) p.m_usage = Piece.UsageTagFlags.NoAutoPickup;

                BaseName = basePrefab;
                PieceManager.Instance.AddPiece(piece);
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(),
                                  new Dictionary<string, string>
                {
                    {"fef_realmportal", "RealmForge Portal"},
                    {"fef_realmportal_desc", "A map table lit by three candles. The world map of every Realm Forge place is painted on its top; press E to choose a place and step through. Your jobs from a tavern's quest board travel free."},
                });
                Registered = true;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("RealmForge Portal piece: " + e); }
        }
    }

    /// The portal behaviour: dresses itself with the world map and three candles, and
    /// opens the world map to travel when used.
    public class FefRealmPortal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every enabled portal; the Contains check keeps a re-enabled portal from being listed
        /// twice.
        /// </summary>
        public static readonly List<FefRealmPortal> All = new List<FefRealmPortal>();
        /// <summary>
        /// Lets other code force Mat to rebuild even when its key is unchanged; Mat clears it after
        /// rebuilding.
        /// </summary>
        public static bool MapDirty = true;
        private static Texture2D s_tex;
        private static Material s_mat;
        private static string s_texFor;

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Start()
        {
            // A random Perlin offset between 0 and 10, so neighbouring portals flicker out of
            // step.
            m_seed = UnityEngine.Random.value * 10f;
            try { Dress(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("RealmForge Portal: " + e.Message); }
        }

        /// <summary>
        /// Returns the shared map material. Example key: two records, "a" discovered and "b" not,
        /// with no campaign, gives "2|a+,b-|". The material object is created once and later only
        /// gets its texture swapped, so every renderer already using it shows the new map.
        /// </summary>
        private static Material Mat()
        {
            // Rebuild when the realms, their discovery or the campaign change.
            string key = FefRealm.Records.Count + "|" +
                string.Join(",", FefRealm.Records.Select(r => r.Key +
                    (FefRealmPlus.Discovered(r.Key) ? "+" : "-"))) + "|" +
                (FefRealmPlus.Campaign != null ? FefRealmPlus.Campaign.Current.ToString() : "");
            if (s_mat != null && s_texFor == key && !MapDirty) return s_mat;
            s_texFor = key;
            MapDirty = false;
            Texture2D t = FefWorldMap.TableTexture();
            // The old texture is destroyed only after its replacement exists.
            if (s_tex != null) Destroy(s_tex);
            s_tex = t;
            if (s_mat == null)
            {
                s_mat = FefRealmBuild.GroundMaterial(t);
                s_mat.name = "fef_portal_map";
                // The map also drives the emission, so it stays readable in the dark; this is
                // skipped if the shader lacks the property.
                if (s_mat.HasProperty("_EmissionColor"))
                {
                    s_mat.EnableKeyword("_EMISSION");
                    if (s_mat.HasProperty("_EmissionMap")) s_mat.SetTexture("_EmissionMap", t);
                    s_mat.SetColor("_EmissionColor", new Color(0.22f, 0.20f, 0.16f));
                }
            }
            else { s_mat.mainTexture = t; if (s_mat.HasProperty("_EmissionMap")) s_mat.SetTexture("_EmissionMap", t); }
            return s_mat;
        }

        /// <summary>
        /// The actual top of the table: every enabled, active mesh renderer except the
        /// lower LODs and our own additions, transformed into the table's own space
        /// and fitted.
        /// </summary>
        public static Bounds LocalTop(Transform host)
        {
            Bounds bb = new Bounds();
            bool any = false;

            HashSet<Renderer> skip = new HashSet<Renderer>();
            // LOD levels 1 and up are skipped, so only the most detailed meshes measure the top;
            // inactive LOD groups count too.
            foreach (LODGroup l in host.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = l.GetLODs();
                for (int k = 1; k < lods.Length; k++)
                    foreach (Renderer r in lods[k].renderers) if (r != null) skip.Add(r);
            }

            foreach (MeshFilter mf in host.GetComponentsInChildren<MeshFilter>(false))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null || !mr.enabled || skip.Contains(mr)) continue;
                if (mf.gameObject.name.StartsWith("fef_")) continue;
                bool inert = false;
                // A mesh under any inactive object between it and the host is left out, even if
                // the mesh object itself is active.
                for (Transform q = mf.transform; q != null && q != host; q = q.parent)
                    if (!q.gameObject.activeSelf) { inert = true; break; }
                if (inert) continue;
                Bounds lb = mf.sharedMesh.bounds;
                // Each bit of i picks a sign per axis, e.g. i = 5 (binary 101) is (+x, -y, +z).
                // Every corner goes from mesh space to world space to host space, so rotated or
                // scaled children are measured correctly.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = host.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { bb = new Bounds(p, Vector3.zero); any = true; }
                    else bb.Encapsulate(p);
                }
            }
            // Fallback when nothing qualifies: a 2 x 1 x 1 box standing on the origin.
            if (!any) bb = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f));
            return bb;
        }

        private GameObject m_top;
        private bool m_dressed;
        /// <summary>
        /// Time of the next map check in Update.
        /// </summary>
        private float m_next;
        private Light m_glow;
        private float m_seed;
        public int Candles;

        private void Dress()
        {
            // The guard keeps a second call from adding another map and set of candles.
            if (m_dressed) return;
            m_dressed = true;
            int candles;
            m_glow = Build(transform, out m_top, out candles);
            Candles = candles;
        }

        /// <summary>
        /// Lays the world map over a table and lights it with three candles. Returns
        /// the point light.
        /// </summary>
        public static Light Build(Transform host, out GameObject map, out int candles)
        {
            GameObject go = new GameObject("fef_portal");
            go.transform.SetParent(host, false);

            // Example: a 2.0 x 1.0 top (x by z) is wide, so long is 2.0 and short is 1.0; size =
            // min(1.2, 1.25) = 1.2 and h = 0.72. The quad lies flat at 90 degrees about x and
            // turns 90 degrees about y when z is the long side. It sits 0.012 above the top.
            Bounds bb = LocalTop(host);                         // actual visible top
            float topY = bb.max.y + 0.012f;
            bool wide = bb.size.x >= bb.size.z;
            float long_ = wide ? bb.size.x : bb.size.z;
            float shortEdge = wide ? bb.size.z : bb.size.x;
            float size = Mathf.Min(long_ * 0.60f, shortEdge * 1.25f);
            float h = shortEdge * 0.72f;

            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "fef_portal_map";
            UnityEngine.Object.DestroyImmediate(quad.GetComponent<Collider>());
            quad.transform.SetParent(go.transform, false);
            quad.transform.localPosition = new Vector3(bb.center.x, topY, bb.center.z);
            quad.transform.localRotation = Quaternion.Euler(90f, wide ? 0f : 90f, 0f);
            quad.transform.localScale = new Vector3(size, h, 1f);
            Renderer mr = quad.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Mat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            map = quad;

            // Three candles on the rim, well clear of the map.
            float alongL = Mathf.Min(long_ * 0.5f - 0.13f, size * 0.5f + (long_ * 0.5f - size * 0.5f) * 0.5f);
            float acrossL = shortEdge * 0.5f - 0.14f;
            Vector3[] spots = { new Vector3(-alongL, 0f, acrossL), new Vector3(alongL, 0f, acrossL),
                                new Vector3(alongL, 0f, -acrossL) };
            RealmTpl candle = FefRealmBuild.Tpl("Candle_resin", "candle_resin");
            candles = 0;
            for (int i = 0; i < spots.Length; i++)
            {
                // local -> world for this host (pieces are not scale-1 everywhere)
                Vector3 rel = wide ? spots[i] : new Vector3(spots[i].z, 0f, spots[i].x);
                // Placed in host space at the table's top (topY less its lift), then converted to
                // world space.
                Vector3 at = host.TransformPoint(new Vector3(bb.center.x + rel.x, topY - 0.012f, bb.center.z + rel.z));
                GameObject c = null;
                if (candle != null)
                {
                    // Each clone turns a further 70 degrees by index so they do not look
                    // identical; clones are scaled to 0.85 and parented under the portal object.
                    c = FefRealmBuild.PlaceBase(candle, at, host.rotation * Quaternion.Euler(0f, i * 70f, 0f),
                                                Vector3.one * 0.85f, go.transform);
                    // the clone's colliders are switched off.
                    foreach (Collider col in c.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                    // Cloned candle lights cast no shadows, and their range is capped at 4.
                    foreach (Light l in c.GetComponentsInChildren<Light>(true))
                    { l.shadows = LightShadows.None; l.range = Mathf.Min(l.range, 4f); }
                }
                // Without a candle template, a simple primitive candle is built instead.
                if (c == null) c = PrimitiveCandle(at, go.transform, i);
                c.name = "fef_candle";
                candles++;
            }

            // A warm light hovering over the table.
            GameObject gl = new GameObject("fef_portal_glow");
            gl.transform.SetParent(go.transform, false);
            gl.transform.localPosition = new Vector3(bb.center.x, topY + 0.6f, bb.center.z);
            Light lt = gl.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.color = new Color(1f, 0.72f, 0.40f);
            lt.range = 3.5f;
            lt.intensity = 1.1f;
            lt.shadows = LightShadows.None;
            return lt;
        }

        private static GameObject PrimitiveCandle(Vector3 at, Transform parent, int i)
        {
            GameObject g = new GameObject("fef_candle");
            g.transform.SetParent(parent, true);
            g.transform.position = at;
            GameObject cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.DestroyImmediate(cyl.GetComponent<Collider>());
            cyl.transform.SetParent(g.transform, false);
            // Heights grow by index: 0.14, 0.18 and 0.22. The Unity cylinder primitive is 2 units
            // tall, so a y scale of ch/2 gives height ch, and lifting it by ch/2 puts its base at
            // the given point.
            float ch = 0.14f + i * 0.04f;
            cyl.transform.localPosition = new Vector3(0f, ch / 2f, 0f);
            cyl.transform.localScale = new Vector3(0.06f, ch / 2f, 0.06f);
            // Each primitive candle gets new wax and flame materials.
            Material wax = FefRealmBuild.GroundMaterial(Texture2D.whiteTexture);
            if (wax.HasProperty("_Color")) wax.SetColor("_Color", new Color(0.93f, 0.88f, 0.75f));
            cyl.GetComponent<MeshRenderer>().sharedMaterial = wax;
            GameObject fl = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.DestroyImmediate(fl.GetComponent<Collider>());
            fl.transform.SetParent(g.transform, false);
            fl.transform.localPosition = new Vector3(0f, ch + 0.03f, 0f);
            fl.transform.localScale = new Vector3(0.025f, 0.045f, 0.025f);
            Material mat = FefRealmBuild.GroundMaterial(Texture2D.whiteTexture);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", new Color(1f, 0.6f, 0.2f) * 3f);
            }
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(1f, 0.8f, 0.4f));
            fl.GetComponent<MeshRenderer>().sharedMaterial = mat;
            Light l = fl.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.65f, 0.3f);
            l.range = 2.5f;
            l.intensity = 1.2f;
            l.shadows = LightShadows.None;
            return g;
        }

        private void Update()
        {
            // Perlin noise is about 0 to 1, so the intensity flickers between about 1.0 and 1.18.
            if (m_glow != null) m_glow.intensity = 1.0f + 0.18f * Mathf.PerlinNoise(Time.time * 3f + m_seed, m_seed);
            // The map re-checks so newly discovered realms fill in; a few seconds
            // apart and only while the local player is near.
            if (Time.time < m_next || m_top == null) return;
            // Checks run at most every three seconds, and only within 40 metres of the local
            // player.
            m_next = Time.time + 3f;
            Player me = Player.m_localPlayer;
            if (me == null || Vector3.Distance(me.transform.position, transform.position) > 40f) return;
            Material m = Mat();
            MeshRenderer mr = m_top.GetComponent<MeshRenderer>();
            // The material is reassigned only when Mat returns a different object than the one the
            // quad already uses.
            if (mr != null && mr.sharedMaterial != m) mr.sharedMaterial = m;
        }

        public string GetHoverText()
        {
            return FefLoc.L(FefRealmNpc.Loc("RealmForge Portal\n[<color=yellow><b>$KEY_Use</b></color>] Open the world map and choose a place"));
        }
        public string GetHoverName() { return FefLoc.L("RealmForge Portal"); }
        public float GetHoverOffset() { return 1.2f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press by the local player opens the map; holding the key or another
            // user's use is declined.
            if (hold || user != Player.m_localPlayer) return false;
            FefWorldMap.Open(FefWorldMap.Mode.Portal);
            return true;
        }
    }
}
