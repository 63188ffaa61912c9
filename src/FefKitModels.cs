/*
 * Swaps an item prefab's look for a model from an asset bundle named in the manifest. Line picks
 * the manifest entry for an item. Apply hides the prefab's own renderers, parents a copy of the
 * bundle model and cancels inherited scale. It then replaces the prefab's solid colliders with one
 * box sized by Bounds and records the result in Applied. Items in Pending are skipped unless the
 * caller passes evenPending, and they are never recorded in Applied.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Replaces an item prefab's visuals with a model taken from an asset bundle listed in
    // the manifest.
    public static class FefKitModels
    {
        /// <summary>
        /// Name given to the instantiated model. Apply finds a model from an earlier pass by this
        /// name and destroys it before adding a new one.
        /// </summary>
        public const string Child = "fef_kit_model";

        // Manifest kinds that may supply an item model.
        private static readonly HashSet<string> s_kinds = new HashSet<string>
            {"part", "item", "held", "static", "trophy"};

        /// <summary>
        /// Returns the first manifest line whose Name equals the asset, whose Kind is in s_kinds
        /// and which names a prefab. Returns null for an empty asset, or for a Pending item when
        /// evenPending is false.
        /// </summary>
        public static FefBundles.ManifestLine Line(string asset, bool evenPending = false)
        {
            if (string.IsNullOrEmpty(asset) || (!evenPending && Pending.Contains(asset))) return null;
            return FefBundles.Index.Manifest.FirstOrDefault(m =>
                m.Name == asset && s_kinds.Contains(m.Kind) && !string.IsNullOrEmpty(m.Prefab));
        }

        // Turn off the renderers the prefab brought, parent the bundle model under the
        // prefab, fit a box collider around it and set the pickup's icon.
        // No-op when the item has no manifest line, so such items keep their prefab look.
        public static bool Apply(GameObject prefab, ItemDrop drop, string id,
            bool evenPending = false)
        {
            if (prefab == null) return false;
            FefBundles.ManifestLine line = Line(id, evenPending);
            if (line == null) return false;
            GameObject source = FefBundles.Find<GameObject>(line.Prefab, line.Bundle);
            if (source == null)
            {
                Jotunn.Logger.LogWarning($"KitModels: {id}: no prefab {line.Prefab} in {line.Bundle}");
                return false;
            }
            // A model left from an earlier pass is replaced.
            Transform existing = prefab.transform.Find(Child);
            if (existing != null) Object.DestroyImmediate(existing.gameObject);
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.enabled = false; // fx stays
            // Passing false keeps the source's local transform values under the prefab; the next
            // lines then reset position and rotation to the prefab's origin.
            GameObject model = Object.Instantiate(source, prefab.transform, false);
            model.name = Child;
            // Example: a prefab with lossy scale (2, 2, 0.5) gives the model local scale (0.5,
            // 0.5, 2). The 0.001 floor keeps a zero axis from dividing by zero.
            Vector3 s = prefab.transform.lossyScale;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // Cancel the parent's scale so the bundle model keeps its own size.
            model.transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y),
                1f / Mathf.Max(0.001f, s.z));
            // Every child takes the prefab's layer, so layer-based culling and collision treat the
            // model like the prefab.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = prefab.layer;
            // The bundle's own colliders are dropped; the prefab gets one fitted below.
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(c);
            // Bounds are measured in prefab-local space, the same space a BoxCollider on the
            // prefab root uses. A zero size means no mesh was found, and the prefab's colliders
            // are then left as they were.
            Bounds b = Bounds(prefab.transform, model);
            if (b.size.sqrMagnitude > 0f)
            {
                // Disable the prefab's solid colliders and fit one box around the model.
                // Triggers stay.
                foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                    if (!c.isTrigger) c.enabled = false;
                var col = prefab.AddComponent<BoxCollider>();
                col.center = b.center;
                // Each axis is at least 0.02, so a flat model still gets a box with some
                // thickness.
                col.size = Vector3.Max(b.size, new Vector3(0.02f, 0.02f, 0.02f));
            }
            if (drop != null)
                FefKitIcons.TryApply(drop, id, -1, evenPending); // bundle pickup icon overrides
            if (!Pending.Contains(id))
                Applied[id] = line.Name + " (" + line.Bundle + ")";
            return true;
        }

        /// <summary>
        /// Maps an item id to the applied manifest name and bundle, written as "Name (Bundle)".
        /// Only Apply fills it.
        /// </summary>
        public static readonly Dictionary<string, string> Applied = new Dictionary<string, string>();

        // Items whose kit model is skipped unless evenPending is set.
        public static readonly HashSet<string> Pending = new HashSet<string>
        {
            "BlightTwig", "BugbearPelt", "DireWolfPelt", "GiantBoarTusk", "GnollFang",
            "GoblinFetish", "HippogriffFeather", "HobgoblinBadge", "KoboldScale", "OwlbearBeak",
        };

        // Bounds of every mesh under `model`, in `root`-local space.
        public static Bounds Bounds(Transform root, GameObject model)
        {
            // any records whether b has been seeded. The first corner starts b as a zero-size box,
            // so the default origin is never wrongly included.
            bool any = false;
            Bounds b = new Bounds();
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // Chains mesh-local to world and then world to root-local, so the corners land in
                // the same space as the collider.
                Matrix4x4 toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++) // all eight corners: rotation changes extents
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i from 0 to 7 visits
                    // every corner. For example, i = 5 gives (+x, -y, +z).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toRoot.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            // When no mesh filter holds a mesh, this returns a zero-size bounds, which Apply
            // treats as nothing to fit.
            return b;
        }
    }
}
