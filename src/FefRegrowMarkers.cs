/*
 * Keeps a list of picked pickables within 40 units of the player, and a ghost-shaded copy for each
 * one whose visible part has disappeared, while the player is placing from a piece table whose
 * name contains "Cultivator". Tick checks that state and allows one Refresh per second of game
 * time. Refresh rebuilds s_picked from the scene, then reconciles s_markers against it by
 * destroying stale markers and creating missing ones. Marker materials come from GhostOf, which
 * caches one translucent material per source material. At searches only what the last Refresh
 * found.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Ghost markers for already-picked pickables near the player, shown while the
    /// Cultivator is out.
    /// </summary>
    public static class FefRegrowMarkers
    {
        public const float Range = 40f;

        /// <summary>
        /// Read by At and PickedNear between refreshes, so entries can be up to a second out of
        /// date.
        /// </summary>
        private static readonly List<Pickable> s_picked = new List<Pickable>();
        /// <summary>
        /// Owns the marker objects; each removal path destroys the value before dropping the key.
        /// </summary>
        private static readonly Dictionary<Pickable, GameObject> s_markers = new Dictionary<Pickable, GameObject>();
        private static readonly Color MarkerColor = new Color(0.35f, 0.75f, 1f);
        /// <summary>
        /// Starts at 0, so the first Tick with the Cultivator out refreshes at once.
        /// </summary>
        private static float s_next;

        public static int MarkerCount => s_markers.Count;
        public static IReadOnlyList<Pickable> PickedNear => s_picked;

        /// <summary>In place mode with the Cultivator's piece table.</summary>
        public static bool CultivatorOut(Player p) =>
            p != null && p.InPlaceMode() && p.m_buildPieces != null &&
            p.m_buildPieces.name.IndexOf("Cultivator", System.StringComparison.OrdinalIgnoreCase) >= 0;

        // ── markers ────────────────────────────────────────────────────────────────

        /// <summary>Refreshed ~1 Hz rather than per frame.</summary>
        public static void Tick(Player p)
        {
            if (!CultivatorOut(p))
            {
                // Putting the Cultivator away removes every marker; the count check skips the work
                // on idle frames.
                if (s_markers.Count > 0 || s_picked.Count > 0)
                    Clear();
                return;
            }

            if (Time.time < s_next)
                return;
            // A Tick at 10.2 s schedules the next refresh for 11.2 s.
            s_next = Time.time + 1f;
            Refresh(p);
        }

        /// <summary>
        /// Rebuilt from the world: every picked pickable within range.
        /// </summary>
        public static void Refresh(Player p)
        {
            s_picked.Clear();
            Vector3 origin = p.transform.position;
            // Scans every Pickable in the scene, not only nearby ones, so the cost grows with
            // loaded objects.
            foreach (var pk in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pk == null || pk.m_nview == null || !pk.m_nview.IsValid() || !pk.GetPicked())
                    continue;

                Vector3 d0 = pk.transform.position - origin;
                if (d0.sqrMagnitude > Range * Range)
                    continue;

                s_picked.Add(pk);
            }

            // Drop markers whose pickable is gone or no longer picked nearby.
            foreach (var stale in s_markers.Keys.ToList())
            {
                // Keys were copied with ToList so removing here is allowed mid-loop; a destroyed
                // pickable compares equal to null under Unity's operator and is dropped.
                if (stale == null || !s_picked.Contains(stale))
                {
                    if (s_markers[stale] != null)
                        Object.Destroy(s_markers[stale]);
                    s_markers.Remove(stale);
                }
            }

            foreach (var pk in s_picked)
            {
                if (s_markers.ContainsKey(pk) || pk.m_hideWhenPicked == null)
                    continue;
                // A pickable that still renders something while picked gets no marker.
                if (!StillVisible(pk))
                    s_markers[pk] = MakeMarker(pk);
            }
        }

        /// <summary>
        /// Whether any active, enabled, non-particle renderer is still showing under the pickable.
        /// </summary>
        private static bool StillVisible(Pickable pk)
        {
            // Inactive children are skipped, and particle renderers don't count, so effects alone
            // don't stop a marker.
            foreach (var r in pk.GetComponentsInChildren<Renderer>(false))
                if (r != null && r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer))
                    return true;
            return false;
        }

        /// <summary>A ghost-shaded visual copy of the object the pickable hides when picked.</summary>
        private static GameObject MakeMarker(Pickable pk)
        {
            var src = pk.m_hideWhenPicked;

            var copy = FefVisualCopy.Make(src, "fef_regrow_marker", null);
            copy.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            // Using the source's world scale as local scale reproduces its size as long as the
            // copy has no scaled parent.
            copy.transform.localScale = src.transform.lossyScale;

            int layer = LayerMask.NameToLayer("ghost");
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
                // The source is hidden once picked, so its copied children are all switched back
                // on.
                t.gameObject.SetActive(true);
            }

            foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Null material slots stay null, because GhostOf returns null for them.
                r.sharedMaterials = r.sharedMaterials.Select(GhostOf).ToArray();
            }
            copy.SetActive(true);
            return copy;
        }

        private static Shader s_ghostShader;

        /// <summary>
        /// Cached per source material.
        /// </summary>
        private static readonly Dictionary<Material, Material> s_ghostMats =
            new Dictionary<Material, Material>();

        public static string GhostShaderName = "none";

        private static Material GhostOf(Material m)
        {
            if (m == null)
                return null;
            // The null check rebuilds a ghost whose cached material was destroyed.
            if (s_ghostMats.TryGetValue(m, out Material cached) && cached != null)
                return cached;

            if (s_ghostShader == null)
            {
                foreach (var n in new[] { "UI/Default", "Sprites/Default", "Hidden/Internal-Colored" })
                    if ((s_ghostShader = Shader.Find(n)) != null)
                        break;
            }
            // With no shader found the marker keeps its original materials, nothing is cached, and
            // the search repeats on the next call.
            if (s_ghostShader == null)
                return m;

            var g = new Material(s_ghostShader)
            {
                name = m.name + "_fefghost",
                color = new Color(MarkerColor.r, MarkerColor.g, MarkerColor.b, 0.55f)
            };
            if (m.HasProperty("_MainTex") && m.mainTexture != null)
                g.mainTexture = m.mainTexture;
            // After opaques, no depth write, culling off so the marker reads from both sides.
            g.renderQueue = 3000;
            if (g.HasProperty("_ZWrite")) g.SetInt("_ZWrite", 0);
            if (g.HasProperty("_Cull")) g.SetInt("_Cull", 0);
            // Stays "none" until the first ghost material is made.
            GhostShaderName = s_ghostShader.name;
            s_ghostMats[m] = g;
            return g;
        }

        public static void Clear()
        {
            foreach (var kv in s_markers)
                if (kv.Value != null)
                    Object.Destroy(kv.Value);
            s_markers.Clear();
            // At returns null until the next Refresh refills the list.
            s_picked.Clear();
        }

        /// <summary>The first picked spot within horizontal distance r of pos.</summary>
        public static Pickable At(Vector3 pos, float r)
        {
            foreach (var pk in s_picked)
            {
                if (pk == null)
                    continue;
                var d = pk.transform.position - pos;
                // Height is ignored: a pickable at offset (3, 5, 4) from pos gives d = (3, 0, 4),
                // squared length 25, so any r above 5 finds it.
                d.y = 0f;
                // Returns the first match in list order, not the nearest.
                if (d.sqrMagnitude < r * r)
                    return pk;
            }
            return null;
        }
    }
}
