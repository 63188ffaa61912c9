/*
 * Swings the Lich model's skirt panels out over the legs. Setup, or Awake when Setup has not
 * filled the fields, gathers the LichSkirt transforms with their rest rotations, the two leg
 * chains and the hips' rest pose. Each LateUpdate then runs Targets, which turns the current leg
 * bone positions into one swing angle per panel, and Apply, which eases the stored angles toward
 * those targets. Every 15th frame, while the model renderer is active, the same LateUpdate also
 * switches off other renderers and creature parts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // The Lich's skirt is driven by its own skeleton: child transforms under the
    // hips, one per cloth device. Each frame every device swings the least that
    // clears the legs, and its neighbours are pulled along partly.
    public class FefLichCloth : MonoBehaviour
    {
        private static readonly string[] Chain = { "UpLeg", "Leg", "Foot", "ToeBase" };

        private FefLichModel.Data m_d;
        private Transform m_root, m_hips;
        private Transform[] m_cols;
        private Quaternion[] m_rest;
        private float[] m_phi;
        private Transform[][] m_legs;
        private Matrix4x4 m_hipsRest; // hips rest pose in the root's frame

        internal void Setup(FefLichModel.Data d, Transform root, Transform hips, Dictionary<string, Transform> byName)
        {
            m_d = d;
            m_root = root;
            m_hips = hips;
            // byName must hold LichSkirt0 up to LichSkirt(n-1), one per pivot, or the lookup
            // throws. Missing leg bones are stored as null, and Targets skips that leg.
            int n = d.Pivot.Length;
            m_cols = new Transform[n];
            m_rest = new Quaternion[n];
            m_phi = new float[n];
            for (int i = 0; i < n; i++)
            {
                m_cols[i] = byName["LichSkirt" + i];
                m_rest[i] = m_cols[i].localRotation;
            }
            // leg bone chains per side, null where a bone is missing
            m_legs = new[] { "Left", "Right" }.Select(s => Chain.Select(c =>
            {
                if (!byName.TryGetValue(s + c, out var b)) return null;
                return b;
            }).ToArray()).ToArray();
            // This is taken at setup, so the rig should be in its rest pose here. Targets measures
            // the legs relative to this hips pose.
            m_hipsRest = root.worldToLocalMatrix * hips.localToWorldMatrix;
        }

        private void Awake()
        {
            if (m_d == null) m_d = FefLichModel.Load();
            if (m_d == null) { enabled = false; return; }
            // Private fields are not serialized, so a copy of a rigged object arrives with them
            // empty and rebuilds them from its own children here.
            if (m_cols != null && m_cols.Length > 0 && m_cols[0] != null && m_cols[0].IsChildOf(transform))
                return; // Setup() already ran
            // Otherwise find the bones among this object's own children.
            var byName = new Dictionary<string, Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;
            if (!byName.TryGetValue("Hips", out var hips) || !byName.ContainsKey("LichSkirt0")) { enabled = false; return; }
            m_root = transform;
            m_hips = hips;
            int n = m_d.Pivot.Length;
            m_cols = new Transform[n];
            m_rest = new Quaternion[n];
            m_phi = new float[n];
            for (int i = 0; i < n; i++)
            {
                m_cols[i] = byName["LichSkirt" + i];
                m_rest[i] = m_cols[i].localRotation;
            }
            m_legs = new[] { "Left", "Right" }.Select(s => Chain.Select(c =>
            {
                if (!byName.TryGetValue(s + c, out var b)) return null;
                return b;
            }).ToArray()).ToArray();
            m_hipsRest = m_root.worldToLocalMatrix * hips.localToWorldMatrix;
        }

        private float Radius(float y, float th)
        {
            // t runs from 0 at the pivot height to 1 at the hem and is clamped outside that range.
            // The radius grows from R0+0.02 to R0+0.22. The cos(2θ) term makes it 6% wider front
            // and back (θ of 0 or π, facing ±z) and 6% narrower at the sides.
            float t = Mathf.Clamp01((m_d.YPivot - y) / (m_d.YPivot - m_d.YHem));
            return (m_d.R0 + 0.02f + 0.17f * Mathf.Pow(t, 0.85f) + 0.03f * t * t) * (1f + 0.06f * Mathf.Cos(2f * th));
        }

        // needed clearance swing per device, then raised towards a share of each
        // neighbour's swing.
        public float[] Targets()
        {
            var d = m_d;
            int n = d.Pivot.Length;
            var phi = new float[n];
            var fix = m_hipsRest * (m_root.worldToLocalMatrix * m_hips.localToWorldMatrix).inverse; // current rig -> rings
            var pts = new List<Vector4>();
            foreach (var leg in m_legs)
            {
                if (leg.Any(t => t == null)) continue;
                var j = leg.Select(t => fix.MultiplyPoint3x4(m_root.InverseTransformPoint(t.position))).ToArray();
                // Each leg becomes 12 spheres: four evenly spaced samples on each of the thigh,
                // shin and foot segments. Their radii are LegR+0.02, LegR and LegR-0.01.
                float[] rs = { d.LegR + 0.02f, d.LegR, d.LegR - 0.01f };
                for (int s = 0; s < 3; s++)
                    for (int k = 0; k <= 3; k++)
                    {
                        var p = Vector3.Lerp(j[s], j[s + 1], k / 3f);
                        pts.Add(new Vector4(p.x, p.y, p.z, rs[s]));
                    }
            }
            for (int i = 0; i < n; i++)
            {
                var c = d.Pivot[i];
                float th = d.Theta[i];
                var face = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                float need = 0f;
                foreach (var q in pts)
                {
                    var qv = (Vector3)q;
                    float dy = c.y - qv.y;
                    if (dy < 0.08f) continue;
                    // off is how far the point's sphere plus the clearance reaches past the pivot
                    // along the device's facing direction.
                    float off = Vector3.Dot((qv - c), face) + q.w + d.Clear;
                    if (off <= 0f) continue;
                    float rseg = Radius(qv.y, th) - d.R0;
                    float s2 = Mathf.Sqrt(rseg * rseg + dy * dy);
                    // The panel already leans out by atan2(rseg, dy) and must lean asin(off/s2) to
                    // reach off, so the difference is the extra swing. For example, with dy 0.3,
                    // rseg 0.1 and off 0.2: s2 is 0.316 and the swing is 0.684 - 0.322 ≈ 0.36 rad.
                    // Negative results leave need at 0.
                    need = Mathf.Max(need, Mathf.Asin(Mathf.Min(1f, off / s2)) - Mathf.Atan2(rseg, dy));
                }
                phi[i] = Mathf.Min(d.MaxSwing, need);
            }
            var lo = (float[])phi.Clone();
            for (int i = 0; i < n; i++)
                for (int o = 1; o <= 2; o++)
                {
                    float f = o == 1 ? 0.70f : 0.35f;
                    // This reads the unspread phi, so spreading does not chain. A lone swing of
                    // 0.4 on device 0 lifts devices 1 and n-1 to 0.28 and devices 2 and n-2 to
                    // 0.14, wrapping round the ring.
                    lo[i] = Mathf.Max(lo[i], f * phi[(i + o) % n], f * phi[(i - o + n) % n]);
                }
            return lo;
        }

        public void Apply(float[] phi, bool instant)
        {
            for (int i = 0; i < m_cols.Length; i++)
            {
                // Rising to a target is immediate, while falling eases at 5 per second; e.g. 0.4
                // toward 0 with deltaTime 0.02 gives 0.36. phi must have at least as many entries
                // as there are devices.
                float p = instant ? phi[i] : Mathf.Max(phi[i], Mathf.Lerp(m_phi[i], phi[i], Time.deltaTime * 5f));
                m_phi[i] = p;
                m_cols[i].localRotation = m_rest[i] * Quaternion.AngleAxis(p * Mathf.Rad2Deg, m_d.Axis[i]);
            }
        }

        private void LateUpdate()
        {
            if (m_d == null || m_cols == null) return;
            // Nothing runs while the model renderer is missing or inactive, which is the case
            // while the old look is worn.
            var mine = FefLichModel.Renderer(gameObject);
            if (mine == null || !mine.gameObject.activeInHierarchy) return;
            // Every other visible renderer under the armature is hidden again
            // periodically, in case something re-enabled it.
            if (UnityEngine.Time.frameCount % 15 == 0)
                foreach (var r in base.GetComponentsInChildren<Renderer>(false))
                    if (r.enabled && r != mine && !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer)) r.enabled = false;
            // Creature parts are kept off while the new look is worn.
            if (UnityEngine.Time.frameCount % 15 == 0)
            {
                var ch = GetComponentInParent<Character>();
                foreach (var cp in FefCreatureParts.On(ch != null ? ch.gameObject : base.transform.root.gameObject))
                    if (cp.gameObject.activeSelf) cp.gameObject.SetActive(false);
            }
            Apply(Targets(), false);
        }
    }
}
