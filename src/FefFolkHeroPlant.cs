using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace FairyRace
{
    // Cultivator plants for the Folk Hero: a sapling piece built on the game's sapling_carrot, whose
    // Plant grows into the wild pickable. Where the wild pickable neither respawns nor hides its
    // fruit, it grows into a copy of it that does come back after picking; the sapling stages wear
    // a stripped, scaled-down copy of the grown pickable.
    public static class FefFolkHeroPlants
    {
        class Def
        {
            public string Id, Grown, Item, Name;
            public Heightmap.Biome Biomes;
            /// <summary>
            /// Bush also picks the larger sapling scales and growth radius below.
            /// </summary>
            public bool Bush;                       // berry bush: larger stages, fruit hidden on the saplings
            public bool Cold;                       // cloudberries
            public float GrowMin, GrowMax;         // seconds
            public float Respawn = 240f;            // minutes, if the vanilla prefab has none
        }

        public const string Prefix = "FEF_Sapling_";
        public const string GrownPrefix = "FEF_Grown_";   // the regrowing clone

        // The sapling stages wear a stripped copy of the grown pickable, scaled down; the
        // unhealthy stages are tinted as wilted.
        static void DressSapling(GameObject sapling, GameObject grown, Def d)
        {
            Plant plant = sapling.GetComponent<Plant>();
            Pickable proto = grown.GetComponent<Pickable>();
            GameObject look = FefVisualCopy.Make(grown, "FEF_SapLook_" + d.Id,
                d.Bush && proto != null ? proto.m_hideWhenPicked : null);
            // Counts stages actually dressed, for the SaplingLook report; a missing stage adds
            // nothing.
            int rendered = 0;
            try
            {
                // First value is for the young stages, the second for the grown sapling stages.
                float s1 = d.Bush ? 0.35f : 0.55f, s2 = d.Bush ? 0.6f : 0.85f;
                rendered += Dress(plant.m_healthy, look, s1, false);
                rendered += Dress(plant.m_unhealthy, look, s1, true);
                rendered += Dress(plant.m_healthyGrown, look, s2, false);
                rendered += Dress(plant.m_unhealthyGrown, look, s2, true);
            }
            finally { UnityEngine.Object.DestroyImmediate(look); }
            SaplingLook[d.Id] = rendered + " stages look like " + grown.name;
        }
        static int Dress(GameObject stage, GameObject look, float scale, bool wilted)
        {
            if (stage == null) return 0;
            // The carrot's own visuals are hidden, not removed, so the stage keeps its components.
            foreach (Renderer r in stage.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            GameObject v = UnityEngine.Object.Instantiate(look, stage.transform, false);
            v.name = "fef_look";
            v.transform.localPosition = Vector3.zero;
            v.transform.localRotation = Quaternion.identity;
            // Scale the real size back out of what the stage does to its own parts.
            Vector3 ls = stage.transform.lossyScale;
            // Dividing by the parent's world scale makes the copy's world size equal 'scale'; the
            // 0.01 floor avoids a divide by zero. Example: parent scale 0.5 and scale 0.35 give
            // local 0.7.
            v.transform.localScale = new Vector3(scale / Mathf.Max(0.01f, ls.x),
                                                 scale / Mathf.Max(0.01f, ls.y),
                                                 scale / Mathf.Max(0.01f, ls.z));
            foreach (Renderer r in v.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            v.SetActive(true);
            if (wilted) v.AddComponent<FefTint>().Color = new Color(0.62f, 0.5f, 0.32f);
            return 1;
        }

        // The object that grows and is both hidden and re-shown.
        static GameObject Regrowable(Def d, GameObject grown)
        {
            Pickable proto = grown.GetComponent<Pickable>();
            if (proto == null) { GrownInfo[d.Id] = grown.name + ": no Pickable"; return grown; }
            bool respawns = proto.m_respawnTimeMinutes > 0f;
            bool hides = proto.m_hideWhenPicked != null;
            string basis = grown.name + " (vanilla respawn " + proto.m_respawnTimeMinutes + " min, hides " +
                           (hides ? proto.m_hideWhenPicked.name : "nothing") + ")";
            // A prefab that already respawns and hides its fruit is grown directly, with no clone.
            if (respawns && hides) { GrownInfo[d.Id] = basis + ": used as is"; GrownPrefab[d.Id] = grown; return grown; }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(GrownPrefix + d.Id, grown);
            Pickable cp = clone.GetComponent<Pickable>();
            // Respawn is in minutes; the default 240 is used only when the vanilla value is zero
            // or less.
            if (cp.m_respawnTimeMinutes <= 0f) cp.m_respawnTimeMinutes = d.Respawn;
            // With no child to hide, FefRegrowVisual hides the whole plant while picked.
            if (cp.m_hideWhenPicked == null) clone.AddComponent<FefRegrowVisual>();
            PrefabManager.Instance.AddPrefab(clone);
            GrownInfo[d.Id] = basis + ": regrowing copy " + clone.name + ", respawn " + cp.m_respawnTimeMinutes + " min";
            GrownPrefab[d.Id] = clone;
            return clone;
        }

        public static readonly List<string> Registered = new List<string>();
        public static readonly Dictionary<string, string> GrownInfo = new Dictionary<string, string>();
        public static readonly Dictionary<string, GameObject> GrownPrefab = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, string> SaplingLook = new Dictionary<string, string>();

        static readonly Def[] Defs = new Def[]
        {
            new Def { Id="Raspberry",     Grown="RaspberryBush",     Item="Raspberry",   Name="Raspberry bush",  Bush=true,  Biomes=Heightmap.Biome.Meadows|Heightmap.Biome.BlackForest|Heightmap.Biome.Plains, GrowMin=3000, GrowMax=4500 },
            new Def { Id="Blueberry",     Grown="BlueberryBush",     Item="Blueberries", Name="Blueberry bush",  Bush=true,  Biomes=Heightmap.Biome.Meadows|Heightmap.Biome.BlackForest|Heightmap.Biome.Plains, GrowMin=3000, GrowMax=4500 },
            new Def { Id="Cloudberry",    Grown="CloudberryBush",    Item="Cloudberry",  Name="Cloudberry bush", Bush=true,  Cold=true, Biomes=Heightmap.Biome.Mountain|Heightmap.Biome.Plains, GrowMin=3500, GrowMax=5000 },
            new Def { Id="Mushroom",      Grown="Pickable_Mushroom", Item="Mushroom",     Name="Mushroom",        Biomes=Heightmap.Biome.Meadows|Heightmap.Biome.BlackForest|Heightmap.Biome.Swamp|Heightmap.Biome.Plains|Heightmap.Biome.Mistlands, GrowMin=1500, GrowMax=2500 },
            new Def { Id="MushroomYellow",Grown="Pickable_Mushroom_yellow", Item="MushroomYellow", Name="Yellow mushroom", Biomes=Heightmap.Biome.Swamp|Heightmap.Biome.BlackForest|Heightmap.Biome.Mistlands, GrowMin=2000, GrowMax=3000 },
            new Def { Id="Thistle",       Grown="Pickable_Thistle",  Item="Thistle",      Name="Thistle",         Biomes=Heightmap.Biome.Meadows|Heightmap.Biome.Swamp|Heightmap.Biome.BlackForest|Heightmap.Biome.Plains, GrowMin=1500, GrowMax=2500 },
            new Def { Id="Dandelion",     Grown="Pickable_Dandelion",Item="Dandelion",    Name="Dandelion",       Biomes=Heightmap.Biome.Meadows|Heightmap.Biome.BlackForest|Heightmap.Biome.Plains, GrowMin=1500, GrowMax=2500 },
        };

        public static bool IsOurs(Piece piece) { return piece != null && piece.gameObject.name.StartsWith(Prefix); }

        public static void Register()
        {
            // Unsubscribes first so the pieces are registered once, even when vanilla prefabs
            // become available again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            var loc = new Dictionary<string, string>();
            foreach (Def d in Defs)
            {
                try
                {
                    GameObject grown = PrefabManager.Instance.GetPrefab(d.Grown);
                    GameObject item = PrefabManager.Instance.GetPrefab(d.Item);
                    // A missing prefab skips this plant only; the others still register.
                    if (grown == null || item == null) { Jotunn.Logger.LogWarning("Folk Hero plant " + d.Id + ": missing " + (grown == null ? d.Grown : d.Item)); continue; }

                    string name = "fef_sapling_" + d.Id.ToLowerInvariant();
                    var pc = new PieceConfig { Name = "$" + name, Description = "$" + name + "_desc", PieceTable = "Cultivator",
                        Requirements = new[] { new RequirementConfig(d.Item, 1, 0, false) } };
                    // Reuse the item's own icon.
                    Sprite icon = item.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                    if (icon != null) pc.Icon = icon;

                    var piece = new CustomPiece(Prefix + d.Id, "sapling_carrot", pc);   // built on the carrot sapling
                    Plant plant = piece.PiecePrefab.GetComponent<Plant>();
                    if (plant == null) { Jotunn.Logger.LogWarning("Folk Hero plant " + d.Id + ": base has no Plant"); continue; }

                    plant.m_name = "$" + name;
                    // Regrowable runs before DressSapling, so GrownInfo is filled even if the look
                    // fails.
                    plant.m_grownPrefabs = new[] { Regrowable(d, grown) };
                    plant.m_biome = d.Biomes;
                    plant.m_growTime = d.GrowMin;
                    plant.m_growTimeMax = d.GrowMax;
                    plant.m_growRadius = d.Bush ? 0.5f : 0.3f;
                    plant.m_minScale = 0.9f;
                    plant.m_maxScale = 1.1f;
                    plant.m_needCultivatedGround = true;
                    plant.m_tolerateCold = d.Cold;
                    // A failed look leaves the carrot visuals but still registers a working plant.
                    try { DressSapling(piece.PiecePrefab, grown, d); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Folk Hero plant " + d.Id + ": sapling look: " + e.Message); }

                    Piece sp = piece.Piece;
                    sp.m_cultivatedGroundOnly = true;
                    // Biome is left to the Plant's m_biome check; the piece itself may be placed
                    // in any biome.
                    sp.m_onlyInBiome = Heightmap.Biome.None;
                    PieceManager.Instance.AddPiece(piece);
                    Registered.Add(Prefix + d.Id);
                    loc[name] = d.Name + " (sapling)";
                    loc[name + "_desc"] = "Folk Hero only. Grows into a " + d.Name.ToLowerInvariant() + " you can pick again and again.";
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Folk Hero plant " + d.Id + ": " + e); }
            }
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), loc);
            Jotunn.Logger.LogInfo("Folk Hero plants registered: " + Registered.Count);
            foreach (var kv in GrownInfo) Jotunn.Logger.LogInfo("  " + kv.Key + " grows into " + kv.Value);
        }
    }

    // Hides a picked pickable and shows it again once it is no longer picked. Hides renderers and
    // colliders rather than the object, because the component has to keep running to re-show it.
    public class FefRegrowVisual : MonoBehaviour
    {
        Pickable m_pickable;
        Renderer[] m_renderers;
        Collider[] m_colliders;
        /// <summary>
        /// -1 matches neither state, so the first Refresh always applies visibility.
        /// </summary>
        int m_shown = -1;

        void Awake()
        {
            m_pickable = GetComponent<Pickable>();
            m_renderers = GetComponentsInChildren<Renderer>(true);
            m_colliders = GetComponentsInChildren<Collider>(true);
            // Polled once a second, so a picked or respawned state shows up within about a second.
            InvokeRepeating("Refresh", 0.1f, 1f);
        }

        public void Refresh()
        {
            if (m_pickable == null) return;
            int now = m_pickable.GetPicked() ? 0 : 1;
            if (now == m_shown) return;
            m_shown = now;
            foreach (Renderer r in m_renderers) if (r != null) r.enabled = now == 1;
            foreach (Collider c in m_colliders) if (c != null) c.enabled = now == 1;
        }
    }

    // Copies a prefab's visuals into a plain object: meshes and renderers stay, every other
    // component is dropped, and an optional child is switched off.
    public static class FefVisualCopy
    {
        // 'hide' is a child of 'src' to switch off - used to drop the grown form's fruit, so the
        // saplings look like young growth.
        public static GameObject Make(GameObject src, string name, GameObject hide = null)
        {
            // The path is taken on the source, since the copy has new objects that 'hide' can't
            // point at.
            string hidePath = hide != null ? PathOf(src.transform, hide.transform) : null;

            // Build under an inactive holder, so nothing in the copy wakes up while it's being
            // stripped.
            GameObject holder = new GameObject("fef_copyholder");
            holder.SetActive(false);
            GameObject copy;
            try { copy = UnityEngine.Object.Instantiate(src, holder.transform, false); }
            catch { UnityEngine.Object.DestroyImmediate(holder); throw; }
            copy.name = name;

            Strip(copy);
            if (hidePath != null)
            {
                Transform t = copy.transform.Find(hidePath);
                if (t != null) t.gameObject.SetActive(false);
            }
            // Unparented before the holder is destroyed, and left inactive until instanced.
            copy.transform.SetParent(null, false);
            copy.SetActive(false);
            UnityEngine.Object.DestroyImmediate(holder);
            return copy;
        }

        // Removes every component but transforms, mesh renderers, mesh filters and LOD groups.
        // A component that another one depends on can't be removed first, so the sweep runs three
        // times.
        public static void Strip(GameObject g)
        {
            for (int pass = 0; pass < 3; ++pass)
                foreach (Component c in g.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is MeshRenderer || c is SkinnedMeshRenderer || c is MeshFilter || c is LODGroup) continue;
                    // A component still required by another throws or refuses here; a later pass
                    // removes it.
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
        }

        static string PathOf(Transform root, Transform t)
        {
            // Hiding the root itself gives no path, so nothing is switched off.
            if (t == root) return null;
            var parts = new List<string>();
            for (Transform x = t; x != null && x != root; x = x.parent) parts.Insert(0, x.name);
            return string.Join("/", parts.ToArray());
        }
    }

    // Tints every renderer below it through a property block, so shared materials stay untouched.
    public class FefTint : MonoBehaviour
    {
        public Color Color = Color.white;
        static MaterialPropertyBlock s_mpb;
        static readonly int s_color = Shader.PropertyToID("_Color");
        void Start() { Apply(); }

        public void Apply()
        {
            // One block is shared by all tints; each renderer's current block is read before
            // setting the colour, so its other properties stay.
            if (s_mpb == null) s_mpb = new MaterialPropertyBlock();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.GetPropertyBlock(s_mpb);
                s_mpb.SetColor(s_color, Color);
                r.SetPropertyBlock(s_mpb);
            }
        }
    }
}
