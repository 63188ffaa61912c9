/*
 * Works out which listed race a networked creature should wear and hands it to FairyRaceLooks.
 * Update first waits for a valid ZNetView, then takes the race from FefRaceModelBody. An Imp
 * body's race is swapped for its soul's when that soul's race is also listed, and the component
 * turns itself off when no look spec with parts exists. The owner writes the race into the ZDO,
 * while other peers wait until the ZDO shows the same race, so both agree before the parts are
 * added. Three seconds later the parts are logged once and the component disables itself.
 */
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Gives a creature whose race is listed here its race's look parts:
    /// the owner records the race in the ZDO, the parts are added through
    /// FairyRaceLooks, and a description of them is logged once.
    /// </summary>
    public class FefCreatureRaceLooks : MonoBehaviour
    {
        /// <summary>
        /// Only these races are handled; Keeps, the soul swap and the spec lookup in Update all
        /// test membership here by exact, case-sensitive name.
        /// </summary>
        public static readonly string[] Races = new string[]
        {
            "Imp", "IceMephit", "MagmaMephit", "Balor", "PitFiend",
            "Gargoyle", "Succubus", "Incubus", "BoneDevil", "Vrock",
            "Otyugh", "Sahuagin", "Quasit"
        };

        /// <summary>
        /// True when the given override is listed, or else when the entity's ZDO already carries a
        /// listed race. A null object, a missing or invalid ZNetView, or an empty stored race all
        /// give false.
        /// </summary>
        public static bool Keeps(GameObject go, string raceOverride)
        {
            if (System.Array.IndexOf(Races, raceOverride) >= 0)
            {
                return true;
            }

            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string race = zdo != null ? zdo.GetString(FairyRaceLooks.ZdoRaceKey, "") : "";

            return race != "" && System.Array.IndexOf(Races, race) >= 0;
        }

        private ZNetView m_nview;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Time at which the parts get logged; -1 means nothing is scheduled yet, so Update still
        /// resolves the race.
        /// </summary>
        private float m_report = -1.0f;

        /// <summary>
        /// Builds a one-line diagnostic string: each child of RaceLookParts with its position and
        /// renderer bounds in the entity's local space, the first transform named Hips, and height
        /// slices of the first skinned renderer whose own, mesh or parent name contains Imp.
        /// </summary>
        private string Probe()
        {
            StringBuilder sb = new StringBuilder("PROBE");
            Transform parts = transform.Find("RaceLookParts");
            if (parts != null)
            {
                foreach (Transform child in parts)
                {
                    Vector3 p = transform.InverseTransformPoint(child.position);
                    Renderer r = child.GetComponentInChildren<Renderer>(true);
                    string bounds = "";
                    if (r != null)
                    {
                        bounds = " bounds " + transform.InverseTransformPoint(r.bounds.min).ToString("0.00") + ".." + transform.InverseTransformPoint(r.bounds.max).ToString("0.00");
                    }
                    sb.Append(" [part " + child.name + " root=" + p.ToString("0.000") + bounds + "]");
                }
            }
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Hips")
                {
                    sb.Append(" [Hips=" + transform.InverseTransformPoint(t.position).ToString("0.000") + "]");
                    break;
                }
            }
            // Cross-sections of the baked Imp body along its height: the width
            // at each level and the least depth at its centre.
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                bool imp = smr.name.IndexOf("Imp") >= 0
                    || (smr.sharedMesh != null && smr.sharedMesh.name.IndexOf("Imp") >= 0)
                    || (smr.transform.parent != null && smr.transform.parent.name.IndexOf("Imp") >= 0);
                if (!imp)
                {
                    continue;
                }
                // The mesh is baked in its current pose. Each vertex is scaled by 0.01, rotated
                // and moved by the renderer's transform, then put into the entity's local space.
                Mesh baked = new Mesh();
                smr.BakeMesh(baked, true);
                Vector3[] verts = baked.vertices;
                System.Collections.Generic.List<Vector3> local = new System.Collections.Generic.List<Vector3>();
                foreach (Vector3 v in verts)
                {
                    local.Add(transform.InverseTransformPoint(smr.transform.position + smr.transform.rotation * (v * 0.01f)));
                }
                float lo = 1.0e9f, hi = -1.0e9f;
                foreach (Vector3 v in local)
                {
                    lo = Mathf.Min(lo, v.y);
                    hi = Mathf.Max(hi, v.y);
                }
                sb.Append(" [body " + smr.name + " y " + lo.ToString("0.00") + ".." + hi.ToString("0.00") + "]");
                // Slices are 0.05 thick and centred half a slice above the lowest vertex, so bands
                // touch without overlapping. With y from 0 to 0.2 they sit at 0.025, 0.075, 0.125
                // and 0.175, and a slice with no vertices is skipped.
                for (float y = lo + 0.025f; y < hi; y += 0.05f)
                {
                    float x0 = 1.0e9f, x1 = -1.0e9f;
                    int count = 0;
                    foreach (Vector3 v in local)
                    {
                        if (Mathf.Abs(v.y - y) < 0.025f)
                        {
                            x0 = Mathf.Min(x0, v.x);
                            x1 = Mathf.Max(x1, v.x);
                            count++;
                        }
                    }
                    if (count == 0)
                    {
                        continue;
                    }
                    float cx = (x0 + x1) * 0.5f;
                    // Depth is the least z among the slice's vertices within 0.02 of its centre x;
                    // if none are that close, zMin keeps its 1.0e9 start value.
                    float zMin = 1.0e9f;
                    foreach (Vector3 v in local)
                    {
                        if (Mathf.Abs(v.y - y) < 0.025f && Mathf.Abs(v.x - cx) < 0.02f)
                        {
                            zMin = Mathf.Min(zMin, v.z);
                        }
                    }
                    sb.Append(" y" + y.ToString("0.00") + ":x" + x0.ToString("0.00") + ".." + x1.ToString("0.00") + ",bz" + zMin.ToString("0.00"));
                }
                // Only the first matching renderer is sampled, and its baked copy is destroyed
                // before leaving.
                Object.Destroy(baked);
                break;
            }
            return sb.ToString();
        }

        private void Update()
        {
            // Once the report is scheduled, every frame returns here, so race resolution never
            // runs again; the log waits until the time has passed and FairyRaceLooks is set.
            if (m_report > 0.0f)
            {
                if (Time.time >= m_report && m_looks != null)
                {
                    Jotunn.Logger.LogInfo("RaceLooks creature " + name + ": " + m_looks.DescribeParts().Replace("\n", " | "));
                    m_report = -1.0f;
                    enabled = false;
                }
                return;
            }
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            // RaceOverride may be null or empty, and that ends in the disable below.
            FefRaceModelBody body = GetComponent<FefRaceModelBody>();
            string race = body != null ? body.RaceOverride : null;

            // A soul inhabiting an Imp body wears the soul's race.
            FefFolkLook soul = GetComponent<FefFolkLook>();
            string soulRace = soul != null ? FefFolkBody.RaceOf(soul.Id) : null;
            if (race == "Imp" && !string.IsNullOrEmpty(soulRace)
                && System.Array.IndexOf(Races, soulRace) >= 0)
            {
                race = soulRace;
            }
            LookSpec spec = string.IsNullOrEmpty(race)
                || System.Array.IndexOf(Races, race) < 0
                ? null : RaceLooks.Get(race);
            // An unlisted race, no spec, or a spec without parts turns the component off for good.
            if (spec == null || spec.Parts.Count == 0)
            {
                enabled = false;
                return;
            }

            // Only the owner writes the ZDO, and only when the stored value differs, so it is not
            // rewritten every frame.
            if (m_nview.IsOwner())
            {
                ZDO zdo = m_nview.GetZDO();
                if (zdo.GetString(FairyRaceLooks.ZdoRaceKey, "") != race)
                {
                    zdo.Set(FairyRaceLooks.ZdoRaceKey, race);
                }
            }
            else if (m_nview.GetZDO().GetString(FairyRaceLooks.ZdoRaceKey, "") != race)
            {
                // Not the owner: the owner sets it; re-check next frame.
                return;
            }

            m_looks = GetComponent<FairyRaceLooks>() ?? gameObject.AddComponent<FairyRaceLooks>();
            // Reaching here means the ZDO agrees with the resolved race. An existing
            // FairyRaceLooks is reused rather than added a second time.
            m_report = Time.time + 3.0f;
        }

        private FairyRaceLooks m_looks;
    }
}
