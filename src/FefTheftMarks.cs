/*
 * Shows a red sphere above each container within 24 units of the player where taking would count
 * as stealing. Containers join a static registry when they wake, and every half second Tick
 * filters that registry by distance and by FefTheft's status, then shows or hides markers to
 * match. Markers are child objects built lazily on first use and later switched on or off instead
 * of being destroyed. RefreshNow forces an immediate pass with the theft cache cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    // Puts a small red marker above each nearby container where taking would count as stealing, refreshed twice a second.
    public class FefTheftMarks : MonoBehaviour
    {
        public const string MarkName = "fef_theftmark";

        /// <summary>
        /// Compared as a squared distance (576) in Tick, so no square root is taken.
        /// </summary>
        private const float Range = 24f;

        private static FefTheftMarks s_inst;
        private static Material s_mat;
        /// <summary>
        /// Filled by the Container Awake patch; destroyed containers compare equal to null and are
        /// pruned in Tick.
        /// </summary>
        private static readonly HashSet<Container> s_all = new HashSet<Container>();

        /// <summary>
        /// The containers whose marker this instance currently has switched on; Tick compares it
        /// against the new wanted set.
        /// </summary>
        private readonly HashSet<Container> m_marked = new HashSet<Container>();
        private float m_next;

        // Probe only: marks around this point instead of around the player.
        internal static Vector3? DebugCenter;

        internal static void Register(Container c)
        {
            if (c != null) s_all.Add(c);
        }

        public static void Ensure()
        {
            // A single instance is kept across scene loads; later calls do nothing once it exists.
            if (s_inst != null) return;
            GameObject go = new GameObject("FefTheftMarks");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefTheftMarks>();
        }

        public static IEnumerable<Container> Marked
        {
            get
            {
                if (s_inst == null) return Enumerable.Empty<Container>();
                return s_inst.m_marked.Where(c => c != null);
            }
        }

        public static bool HasMark(Container c)
        {
            if (c == null) return false;
            Transform t = c.transform.Find(MarkName);
            // Only an existing and active marker counts, because hidden markers stay in place as
            // inactive children.
            return t != null && t.gameObject.activeSelf;
        }

        public static void RefreshNow()
        {
            Ensure();
            // The status cache is cleared and transforms are synced first, so this pass uses fresh
            // statuses and current positions instead of values up to half a second old.
            FefTheft.Forget();
            Physics.SyncTransforms();
            s_inst.Tick();
        }

        private void Update()
        {
            if (Time.time < m_next) return;
            m_next = Time.time + 0.5f;
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("fef theft marks: " + ex.Message);
                // After an error, ticking pauses for 5 seconds instead of logging the same warning
                // every half second.
                m_next = Time.time + 5f;
            }
        }

        private void Tick()
        {
            Player p = Player.m_localPlayer;
            HashSet<Container> want = new HashSet<Container>();
            if (p != null)
            {
                // When there is no player, no realm instance here, or a realm that
                // FefRepTest.Lived rejects, the wanted set stays empty and every marker is hidden.
                Vector3 center = DebugCenter ?? p.transform.position;
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(center);
                if (inst != null && FefRepTest.Lived(inst.Realm))
                {
                    s_all.RemoveWhere(x => x == null);
                    foreach (Container c in s_all)
                    {
                        if ((c.transform.position - center).sqrMagnitude > Range * Range) continue;
                        if (FefTheft.Of(c).Stealing) want.Add(c);
                    }
                }
            }
            foreach (Container c in m_marked.ToList())
            {
                // Containers that were destroyed or no longer qualify have their marker hidden and
                // are dropped from the marked set.
                if (c == null || !want.Contains(c))
                {
                    Show(c, false);
                    m_marked.Remove(c);
                }
            }
            foreach (Container c in want)
            {
                Show(c, true);
                m_marked.Add(c);
            }
        }

        private static void Show(Container c, bool on)
        {
            if (c == null) return;
            Transform t = c.transform.Find(MarkName);
            if (!on)
            {
                if (t != null) t.gameObject.SetActive(false);
                return;
            }
            // The marker is built the first time it is needed and reused afterwards.
            if (t == null) t = Build(c).transform;
            t.gameObject.SetActive(true);
        }

        private static GameObject Build(Container c)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = MarkName;
            Collider col = go.GetComponent<Collider>();
            // The collider is removed so the marker does not block interaction or physics.
            if (col != null) Destroy(col);
            if (s_mat == null)
            {
                // One material is shared by every marker, with fallback shaders tried in turn when
                // one is not found.
                s_mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"))
                {
                    color = new Color(0.9f, 0.12f, 0.1f, 1f)
                };
            }
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = s_mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            float top = c.transform.position.y + 1f;
            Renderer[] rs = c.GetComponentsInChildren<Renderer>()
                .Where(x => x != null && x.gameObject != go && !(x is ParticleSystemRenderer)).ToArray();
            // The marker is placed above the highest renderer bound, leaving out particles and the
            // marker itself; without renderers it sits one unit above the container's pivot.
            if (rs.Length > 0) top = rs.Max(x => x.bounds.max.y);
            go.transform.SetParent(c.transform, false);
            go.transform.position = new Vector3(c.transform.position.x, top + 0.18f, c.transform.position.z);
            Vector3 scale = c.transform.lossyScale;
            // Dividing by the parent's world scale keeps the sphere about 0.11 units wide; a
            // parent scaled by 2 gets a local scale of 0.055. The 0.01 floor avoids dividing by
            // zero.
            go.transform.localScale = new Vector3(0.11f / Mathf.Max(0.01f, scale.x), 0.11f / Mathf.Max(0.01f, scale.y), 0.11f / Mathf.Max(0.01f, scale.z));
            return go;
        }
    }
}
