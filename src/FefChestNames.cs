/*
 * Shows what each chest is set aside for, both on the chest itself and in its hover text. A
 * Container.Awake postfix attaches FefChestPaint to containers that FefChestTags.IsChest accepts,
 * that have a valid ZNetView and that don't already have one. Each painter polls the item string
 * stored in its ZDO. When that string changes, it rebuilds up to eight sprite icons on the chest's
 * front face, and it re-tints them from ambient light every 2 seconds. Hover patches swap in the
 * chest's own name while vanilla builds the text and then append up to five item names. A patch on
 * InventoryGui.UpdateContainer keeps a remote pack open at any distance and then drives
 * FefChestPanel.Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace FairyRace
{
    /// <summary>
    /// Paints the icons of the items assigned to a chest onto its front, so chests can be told
    /// apart at a glance.
    /// </summary>
    public class FefChestPaint : MonoBehaviour
    {
        public Container Chest;
        private ZNetView m_nv;
        /// <summary>
        /// The last raw item string read from the ZDO. It starts null, so the first read that
        /// returns a non-null string always counts as a change and repaints.
        /// </summary>
        private string m_items;
        /// <summary>
        /// The time of the next poll. Touch sets it to zero to force an immediate read.
        /// </summary>
        private float m_checkAt;
        /// <summary>
        /// The time of the next ambient re-tint. It starts at 0, so the first Update that has icons
        /// tints at once.
        /// </summary>
        private float m_tintAt;

        /// <summary>
        /// One material, created lazily by Mat and shared by the icons of every chest.
        /// </summary>
        private static Material s_mat;
        /// <summary>
        /// Awake adds each instance and OnDestroy removes it. Live prunes entries that compare
        /// equal to null, which Unity's overloaded equality reports for destroyed objects.
        /// </summary>
        private static readonly List<FefChestPaint> s_all = new List<FefChestPaint>();
        /// <summary>Every painted chest in the scene.</summary>
        public static List<FefChestPaint> Live()
        {
            s_all.RemoveAll(x => x == null);
            // Returns the shared list itself, not a copy, so later Awake and OnDestroy calls
            // change what callers hold.
            return s_all;
        }

        /// <summary>
        /// Prefab names parsed from m_items, in stored order. The order decides which icon slot
        /// each item gets.
        /// </summary>
        private readonly List<string> m_list = new List<string>();
        private readonly List<GameObject> m_icons = new List<GameObject>();
        /// <summary>
        /// Measured once, at the first repaint that has items, and then reused. Later changes to
        /// the child meshes are not picked up.
        /// </summary>
        private Bounds m_local;
        private bool m_haveBounds;

        /// <summary>is this particular chest set aside for this thing</summary>
        public bool Has(string prefab)
        {
            // Check(true) ignores the poll schedule and reads the ZDO first. If the ZNetView is
            // invalid, the previous list is kept.
            Check(true);
            return m_list.Contains(prefab);
        }

        /// <summary>How many item icons are painted on this chest.</summary>
        public int IconCount { get { return m_icons.Count; } }

        /// <summary>Where on this chest (in its own space) one of its icons sits.</summary>
        public Vector3 IconLocalPos(int i)
        {
            // An index past the end, or an icon that was destroyed, yields Vector3.zero instead of
            // throwing.
            return i < m_icons.Count && m_icons[i] != null ? m_icons[i].transform.localPosition : Vector3.zero;
        }

        /// <summary>called when the assignment changes, so the chest repaints now instead of in a second or two</summary>
        public static void Touch(Container c)
        {
            // Containers without a painter are ignored. That includes non-chests and chests whose
            // ZNetView wasn't valid at Awake.
            FefChestPaint p = c != null ? c.GetComponent<FefChestPaint>() : null;
            if (p != null)
            {
                // This only repaints if the ZDO string now differs from m_items, so it must be
                // called after the new assignment has been written.
                p.m_checkAt = 0f;
                p.Check(true);
            }
        }

        private void Awake()
        {
            Chest = GetComponent<Container>();
            m_nv = GetComponent<ZNetView>();
            s_all.Add(this);
            // A random 0.2 to 1.5 second stagger, so chests loaded together don't all poll on the
            // same frame.
            m_checkAt = Time.time + UnityEngine.Random.Range(0.2f, 1.5f);
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
        }

        private void Update()
        {
            if (Time.time >= m_checkAt) Check(false);
            // Tinting only runs while icons exist. Each pass pushes the next one 2 seconds ahead.
            if (m_icons.Count > 0 && Time.time >= m_tintAt)
            {
                m_tintAt = Time.time + 2f;
                Tint();
            }
        }

        private void Check(bool now)
        {
            // Forced or not, the next scheduled poll is pushed 1.5 seconds out.
            if (!now && Time.time < m_checkAt) return;
            m_checkAt = Time.time + 1.5f;
            if (m_nv == null || !m_nv.IsValid()) return;

            string s = m_nv.GetZDO().GetString(FefChestTags.ZItems);
            // The comparison is a plain string compare. Any difference rebuilds every icon,
            // including the same items stored in a new order.
            if (s == m_items) return;
            m_items = s;
            m_list.Clear();
            m_list.AddRange(FefChestTags.Parse(s));
            Repaint();
        }

        private void Repaint()
        {
            // Old icons are destroyed on every repaint, even when the list is now empty or
            // painting is off, so clearing the assignments wipes the chest face.
            foreach (GameObject g in m_icons)
            {
                if (g != null) UnityEngine.Object.Destroy(g);
            }
            m_icons.Clear();
            // If the Paint config entry is null, painting is treated as enabled.
            if (m_list.Count == 0 || (FefChestTags.Paint != null && !FefChestTags.Paint.Value)) return;

            if (!m_haveBounds)
            {
                m_local = LocalBounds();
                m_haveBounds = true;
            }
            Bounds b = m_local;

            // At most eight icons are painted, but every item stays in m_list for Has. As an
            // example of door sizing: bounds 1.6 wide and 1.0 tall give (max(0.3, 0.8) − 0.16) /
            // 2.1 ≈ 0.305 against 1.0 × 0.3 = 0.3, so 0.3, which the clamp cuts to 0.22.
            int n = Mathf.Min(m_list.Count, 8);
            // the doors, not the whole chest: each icon is fitted into a door-sized square
            float door = Mathf.Clamp(Mathf.Min(
                (Mathf.Max(0.3f, b.size.x * 0.5f) - 0.16f) / 2.1f, b.size.y * 0.3f), 0.1f, 0.22f);
            // Five or more icons use two rows. The top row then starts at 60% of the chest's
            // height instead of 45%.
            int rows = n > 4 ? 2 : 1;
            float y0 = b.min.y + b.size.y * (rows == 1 ? 0.45f : 0.6f);

            for (int i = 0; i < n; i++)
            {
                Sprite sp = FefChestTags.IconOf(m_list[i]);
                // An item with no icon leaves its slot empty, because slot positions come from i
                // and not from a count of painted icons.
                if (sp == null) continue;

                // Even i goes left and odd i goes right. pair picks the inner (sub 0) or outer
                // (sub 1) column, and every two pairs start a new row. For example, i = 3 gives
                // the outer right slot of the top row, and i = 5 gives the inner right slot of the
                // second row.
                int col = i % 2 == 0 ? -1 : 1;
                int pair = i / 2;
                int sub = pair % 2;
                int row = pair / 2;

                // The inner columns sit 0.14 plus half a door from the centre, and the outer
                // columns sit a further 1.05 doors out.
                float x = b.center.x + col * (0.14f + door * 0.5f + sub * door * 1.05f);
                float y = y0 - row * door * 1.1f;

                GameObject g = new GameObject("fef_chest_icon");
                g.transform.SetParent(transform, false);
                // just in front of the chest's +z face, turned to face outward
                g.transform.localPosition = new Vector3(x, y, b.max.z + 0.012f);
                g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

                SpriteRenderer r = g.AddComponent<SpriteRenderer>();
                r.sprite = sp;
                // If the Sprites/Default shader isn't found, the renderer keeps its default
                // material.
                if (Mat() != null) r.sharedMaterial = Mat();

                // all the same size, fitted into a door: the longer side of the sprite decides
                float ppu = sp.pixelsPerUnit > 0f ? sp.pixelsPerUnit : 100f;
                // The sprite's size in local units. For a 64 × 64 sprite at 100 pixels per unit,
                // that is 0.64. With door 0.22, fit = 0.2024 / 0.64 ≈ 0.316.
                float sw = sp.rect.width / ppu;
                float sh = sp.rect.height / ppu;
                float fit = (door * 0.92f) / Mathf.Max(0.001f, Mathf.Max(sw, sh));
                // Dividing by the chest's lossyScale cancels the parent's scaling, so icons keep
                // the same world size on scaled chests. The 0.01 floor avoids dividing by zero.
                Vector3 ck = transform.lossyScale;
                g.transform.localScale = new Vector3(fit / Mathf.Max(0.01f, ck.x),
                                                     fit / Mathf.Max(0.01f, ck.y), 1f);
                r.sortingOrder = 1;
                m_icons.Add(g);
            }
            // Tints the new icons at once, instead of leaving them untinted until the next
            // 2-second pass.
            Tint();
        }

        /// <summary>The chest's own shape, in its own space, measured from the meshes of its
        /// children. These bounds are also what the icons are fitted to.</summary>
        private Bounds LocalBounds()
        {
            bool any = false;
            // A fallback half-unit cube at the origin, returned when no child has a usable mesh.
            Bounds b = new Bounds(Vector3.zero, Vector3.one * 0.5f);

            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                // skip particle systems: they would inflate the bounds far past the chest itself
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null || r is ParticleSystemRenderer) continue;
                Bounds lb = mf.sharedMesh.bounds;
                // Maps from the child mesh's own space into this chest's local space, through
                // world space.
                Matrix4x4 m = transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // The three low bits of i choose the sign of x, y and z for each of the mesh's
                // eight corners. For example, i = 6 gives (−, +, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    // The first corner replaces the fallback bounds instead of being merged with
                    // them.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        private static Material Mat()
        {
            if (s_mat != null) return s_mat;
            Shader sh = Shader.Find("Sprites/Default");
            // If the shader is missing, null is returned and nothing is cached, so the next call
            // tries again.
            if (sh == null) return null;
            s_mat = new Material(sh) { name = "fef_chest_paint" };
            return s_mat;
        }

        /// <summary>catch the light of wherever it is (night, caves, the chest hall), taken from
        /// the scene's ambient light</summary>
        private void Tint()
        {
            // Used if reading the ambient light throws.
            float w = 0.85f;
            try
            {
                Color a = RenderSettings.ambientLight;
                // Rec. 709 luminance weights. An ambient grey of 0.2 gives w = 0.35 + 0.32 = 0.67,
                // and a grey of 0.5 gives 1.15, which is clamped to 0.92.
                float loom = 0.2126f * a.r + 0.7152f * a.g + 0.0722f * a.b;
                w = Mathf.Clamp(0.35f + loom * 1.6f, 0.35f, 0.92f);
            } catch {}
            // Blue and green are scaled down slightly for a warm cast, at 93% opacity.
            Color c = new Color(w, w * 0.97f, w * 0.92f, 0.93f);
            foreach (GameObject g in m_icons)
            {
                SpriteRenderer r = g != null ? g.GetComponent<SpriteRenderer>() : null;
                if (r != null) r.color = c;
            }
        }
    }

    /// <summary>
    /// Attaches the painter as each container wakes. Exceptions are swallowed so vanilla Awake is
    /// unaffected.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class FefChestTags_Awake_Patch
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                if (!FefChestTags.IsChest(__instance) || __instance.GetComponent<FefChestPaint>() != null) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                __instance.gameObject.AddComponent<FefChestPaint>();
            }
            catch {}
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    public static class FefChestTags_Hover_Patch
    {
        // the chest's own name stands in for the container name while the hover text is built
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Container __instance, out string __state)
        {
            // __state holds the original name only when it was swapped. null tells the Postfix
            // there is nothing to restore.
            __state = null;
            try
            {
                string name = FefChestTags.NameOf(__instance);
                if (name.Length > 0)
                {
                    __state = __instance.m_name;
                    __instance.m_name = name;
                }
            }
            catch {}
        }

        private static void Postfix(Container __instance, string __state, ref string __result)
        {
            // The name is restored before the try block, so it comes back even if the appended
            // line fails.
            if (__state != null) __instance.m_name = __state;
            try
            {
                if (!FefChestTags.IsChest(__instance)) return;
                List<string> items = FefChestTags.ItemsOf(__instance);
                if (items.Count == 0) return;
                // Lists at most five names and then a count. Seven items show five names followed
                // by " +2".
                __result = __result + FefLoc.L("\n<color=#CDB48C><size=80%>For: " +
                    string.Join(", ", items.Take(5).Select(p => FefChestTags.NiceName(p))) +
                    (items.Count > 5 ? " +" + (items.Count - 5) : "") + "</size></color>");
            }
            catch {}
        }
    }

    /// <summary>
    /// Replaces the hover name with the localized custom name whenever one is set. Otherwise
    /// vanilla's result stands.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverName")]
    public static class FefChestTags_HoverName_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            try
            {
                string name = FefChestTags.NameOf(__instance);
                if (name.Length > 0) __result = FefLoc.L(name);
            }
            catch {}
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    public static class FefChestTags_Panel_Patch
    {
        // a remote pack stays open whatever the distance; once the panel is closed it is forgotten
        private static void Prefix(InventoryGui __instance, out float __state)
        {
            // -1 marks "nothing to restore", because a saved distance is never negative.
            __state = -1f;
            Container pack = FefChestTags.RemotePack;
            if (pack == null) return;
            if (__instance.m_currentContainer == pack)
            {
                __state = __instance.m_autoCloseDistance;
                // A distance this large keeps vanilla's distance check from closing the remote
                // pack.
                __instance.m_autoCloseDistance = 100000f;
                return;
            }
            // The pack is forgotten only once another container, or none, is current and the
            // inventory is hidden.
            if (!InventoryGui.IsVisible()) FefChestTags.RemotePack = null;
        }

        private static void Postfix(InventoryGui __instance, float __state)
        {
            if (__state >= 0f) __instance.m_autoCloseDistance = __state;
            try
            {
                // Panel failures are logged with throttling and not rethrown into vanilla
                // UpdateContainer.
                FefChestPanel.Update(__instance);
            }
            catch (Exception e) { FefChestPanel.Warn(e); }
        }
    }
}
