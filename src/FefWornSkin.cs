using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Test coats: the shape of an asset from the gear bundle, worn in a base
    // item's shell, with cloth sway and wing cut-outs
    public static class WornSkin
    {
        public const string Bundle = "fefgear";

        // How far the coat may swing: a fully free vertex moves at most this far
        public const float MaxSwing = 0.08f;

        // The shape prefab of an asset in the gear bundle
        public static GameObject Prefab(string asset)
        {
            return FefBundles.Find<GameObject>("FEF_Gear_" + asset, Bundle);
        }

        // a wearer with wings of their own: the coat's _wingcut parts are hidden
        public static void ApplyWings(GameObject inst, Player wearer)
        {
            bool wings = HasWings(wearer);
            // Includes inactive renderers, so cut-outs hidden earlier can be shown again.
            foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                if (r.gameObject.name.EndsWith("_wingcut"))
                    r.gameObject.SetActive(!wings);
        }

        public static readonly string[] WingKinds = { "gossamer", "birdwing", "dragonwing", "batwing" };

        /// <summary>
        /// False for a null player or an unset race. "Fairy" always counts as winged; any other
        /// race counts when a look part's kind is listed or ends in "wing".
        /// </summary>
        public static bool HasWings(Player p)
        {
            if (p == null)
                return false;
            string race = Race.Get(p);
            if (string.IsNullOrEmpty(race))
                return false;
            if (race == "Fairy")
                return true;
            LookSpec look = RaceLooks.Get(race);
            return look != null && look.Parts.Any(x => x.Kind != null && (WingKinds.Contains(x.Kind)
                || x.Kind.EndsWith("wing")));
        }

        // Cloth on each skinned mesh of a coat that has free weights
        public static int AddCloth(GameObject inst)
        {
            int n = 0;
            foreach (SkinnedMeshRenderer smr in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mh = smr.sharedMesh;
                // Skips renderers that already have cloth, so a second call adds none.
                if (mh == null || smr.GetComponent<Cloth>() != null)
                    continue;
                // The free weight of each vertex; a coat without them keeps
                // its cloth off
                float[] free = Freedom(mh);
                if (free == null)
                    continue;
                var verts = mh.vertices;
                // ONE value per position: the cloth welds vertices that share a
                // position, so the weights are merged the same way (the least
                // free one wins)
                var free2 = new Dictionary<Vector3, int>();
                var weight = new List<float>();
                for (int i = 0; i < verts.Length; i++)
                {
                    if (!free2.TryGetValue(verts[i], out int key))
                    {
                        key = weight.Count;
                        free2[verts[i]] = key;
                        weight.Add(free[i]);
                    }
                    else
                        weight[key] = Mathf.Min(weight[key], free[i]);
                }
                var cloth = smr.gameObject.AddComponent<Cloth>();
                var co = cloth.coefficients;
                // Only the count is compared. A mismatch removes the cloth and skips this mesh.
                if (co.Length != weight.Count)
                {
                    // the weld does not match the cloth's vertices: no cloth
                    UnityEngine.Object.Destroy(cloth);
                    Jotunn.Logger.LogWarning("WornSkin: " + smr.name + ": cloth has " + co.Length + " vertices, the weld "
                        + weight.Count + " - no cloth");
                    continue;
                }
                for (int i = 0; i < co.Length; i++)
                {
                    // Coefficient weights run 0 to 1, so a coefficient of 0.5 gives a swing of
                    // 0.04.
                    co[i].maxDistance = weight[i] * MaxSwing;
                    co[i].collisionSphereDistance = float.MaxValue;
                }
                cloth.coefficients = co;
                cloth.stretchingStiffness = 0.9f;
                cloth.bendingStiffness = 0.3f;
                cloth.damping = 0.2f;
                cloth.worldVelocityScale = 0.4f;
                cloth.worldAccelerationScale = 0.6f;
                cloth.useGravity = true;
                n++;
            }
            return n;
        }

        // the free weight of each mesh vertex: the green channel of the mesh's
        // colours, the bundle's _cloth text asset as the fallback
        public static float[] Freedom(Mesh mesh)
        {
            int n = mesh.vertexCount;
            try
            {
                Color[] cols = mesh.colors;
                // all black is no colour map
                if (cols != null && cols.Length == n && cols.Any(c => c.g > 0.05f))
                    return cols.Select(c => c.g).ToArray();
            }
            catch
            {
            }
            // the mesh name is "<asset>_skin": look the weights up at the asset
            // (gear bundle first, the feftest one as the fallback)
            string asset = mesh.name.EndsWith("_skin") ? mesh.name.Substring(0, mesh.name.Length - 5)
                : mesh.name;
            var tx = FefBundles.Find<TextAsset>(asset + "_cloth", Bundle) ?? FefBundles.Find<TextAsset>(asset + "_cloth", "feftest");
            if (tx == null)
                return null;
            // A null separator splits on any whitespace. The invariant culture reads "." as the
            // decimal point whatever the locale, and a token that will not parse throws out of
            // this method.
            float[] w = tx.text.Split((char[])null,
                StringSplitOptions.RemoveEmptyEntries).Select(x =>
                    float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            // The file must hold exactly one value per mesh vertex.
            if (w.Length != n)
            {
                Jotunn.Logger.LogWarning("WornSkin: " + asset + "_cloth has " + w.Length + " values for " + n + " vertices - no cloth");
                return null;
            }
            return w.Any(x => x > 0.05f) ? w : null;
        }

        // The test coat for the wear test: the shape of an asset hung in a
        // base item's shell, registered with the object database
        private static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();

        /// <summary>
        /// Built once per asset and cached. Returns null when the shape, the base item or the
        /// shape's attach_skin is missing.
        /// </summary>
        public static GameObject Item(string asset, string baseItem = "ArmorRagsChest")
        {
            string name = "FEF_WornTest_" + asset;
            if (s_items.TryGetValue(name, out GameObject made) && made != null)
                return made;
            GameObject shape = Prefab(asset);
            GameObject b = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(baseItem) : null;
            if (shape == null || b == null || shape.transform.Find("attach_skin") == null)
                return null;
            // the copy lives under an inactive holder, so it never wakes up
            // as an item in the world
            var holder = new GameObject("FEF_WornTest_holder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var item = UnityEngine.Object.Instantiate(b, holder.transform);
            item.name = name;
            // Goes backwards because DestroyImmediate removes each child at once and shifts the
            // later indices.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                var child = item.transform.GetChild(i);
                if (child.name.StartsWith("attach"))    // carries the base armour's own mesh
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            UnityEngine.Object.Instantiate(shape.transform.Find("attach_skin").gameObject, item.transform).name = "attach_skin";
            var drop = item.GetComponent<ItemDrop>();
            // The shared data is shallow-copied, so renaming it below leaves the base armour's own
            // data unchanged.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(ItemDrop.ItemData.SharedData), "MemberwiseClone")
                .Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_shared.m_name = "Worn test: " + asset;
            drop.m_itemData.m_shared.m_armorMaterial = null;
            // drops of the item spawn this copy, not the base armour
            drop.m_itemData.m_dropPrefab = item;
            ObjectDB.instance.m_items.Add(item);
            // Keyed by the stable hash of the name; ForgetItem removes the same key.
            ObjectDB.instance.m_itemByHash[item.name.GetStableHashCode()] = item;
            s_items[name] = item;
            return item;
        }

        // drop a cached test item so the next wear builds it afresh
        public static void ForgetItem(string asset)
        {
            string name = "FEF_WornTest_" + asset;
            if (!s_items.TryGetValue(name, out GameObject made) || made == null)
                return;
            if (ObjectDB.instance != null)
            {
                ObjectDB.instance.m_items.Remove(made);
                ObjectDB.instance.m_itemByHash.Remove(name.GetStableHashCode());
            }
            // the item hangs in a DontDestroyOnLoad holder
            UnityEngine.Object.Destroy(made.transform.parent != null ? made.transform.parent.gameObject : made);
            s_items.Remove(name);
        }
    }

    // keeps a worn coat's wing cut-outs in step with the wearer's race while
    // worn
    public class FefWornSkinPart : MonoBehaviour
    {
        public Player Wearer;

        // the race the wings were last checked under: re-check only when it
        // changes, twice a second at most
        private string m_race = "**";
        private float m_next;

        private void Update()
        {
            if (Time.time < m_next)
                return;
            m_next = Time.time + 0.5f;
            string race = Wearer != null ? Race.Get(Wearer) : null;
            if (race == m_race)
                return;
            m_race = race;
            WornSkin.ApplyWings(gameObject, Wearer);
        }
    }
}
