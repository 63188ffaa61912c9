using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace FairyRace
{
    // Hover pose for the flying folk.
    //
    // While active it holds the animator in its grounded, motionless state, optionally pins
    // the body at a fixed height above the ground and, in LateUpdate, lays the legs over
    // their rest pose: the feet are pitched so the toes point upward and, if Trail is set,
    // hip and knee are swung backward.
    [DefaultExecutionOrder(1000)]
    public class FefFolkHoverPose : MonoBehaviour
    {
        // Gated: only when the body reports IsFlying().
        public bool Gated = false;

        public bool HoldBand = false; // pin altitude
        public bool Trail = false;    // trail legs under flight

        // Landing: the forced descent phase.
        public bool Landing = false;

        private Animator m_an;
        private Rigidbody m_rb;
        private Character m_ch;

        /// <summary>
        /// Ungated, the pose always applies; gated, it follows IsFlying(), and a missing Character
        /// counts as not flying.
        /// </summary>
        public bool Active
        {
            get
            {
                if (!Gated) return true;
                if (m_ch == null) m_ch = GetComponent<Character>();
                return m_ch != null && m_ch.IsFlying();
            }
        }

        /// <summary>
        /// The first bone found under each leg name wins. m_restDone stays false until all eight
        /// names are found, so Update and LateUpdate retry the search every frame.
        /// </summary>
        private void CaptureRest()
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
                foreach (var n in s_legBones)
                    if (t.name == n && !m_rest.ContainsKey(n)) m_rest[n] = new KeyValuePair<Transform, Quaternion>(t, t.localRotation);
            m_restDone = m_rest.Count >= s_legBones.Length;
        }

        private void Awake()
        {
            CaptureRest();
        }

        public int RestCount { get { return m_rest.Count; } }

        /// <summary>
        /// Pose runs whenever active; the height hold also needs HoldBand and a non-kinematic
        /// Rigidbody.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Active) return;
            Pose();
            if (!HoldBand) return;
            if (m_rb == null) m_rb = GetComponent<Rigidbody>();
            if (m_rb == null || m_rb.isKinematic) return;
            RaycastHit hit;
            if (!Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down,
                out hit, 30f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore))
                return; // no ground within 30: a maintained height is unreachable
            // The ray starts 0.3 above the body, so this is the body's own height over the ground.
            float above = hit.distance - 0.30f;
            float want = 1.25f;
            var v = m_rb.linearVelocity;
            // A landing only completes here, so it never finishes while HoldBand is off or the ray
            // hits nothing.
            if (Landing)
            {
                // Forced descent: a soft settle until the feet are nearly down, then land.
                v.y = -0.9f;
                m_rb.linearVelocity = v;
                if (above < 0.15f)
                {
                    // Cleared first, so if the body is still airborne next tick it goes back to
                    // holding height.
                    Landing = false;
                    if (m_ch == null) m_ch = GetComponent<Character>();
                    if (m_ch != null) m_ch.Land();
                }
                return;
            }
            // Proportional pull toward 1.25, capped at 1.2 down and 1.5 up. At 1.5 up: (1.25 -
            // 1.5) * 2.5 = -0.625; at 0.25 up the 2.5 asked for is capped to 1.5.
            v.y = Mathf.Clamp((want - above) * 2.5f, -1.2f, +1.5f);
            m_rb.linearVelocity = v;
        }

        private void Update()
        {
            if (!m_restDone) CaptureRest();
            if (Active) Pose();
        }

        /// <summary>
        /// Set on every Update and FixedUpdate while active, so any other writer of these
        /// parameters is overridden each tick.
        /// </summary>
        private void Pose()
        {
            if (m_an == null) m_an = GetComponentInChildren<Animator>();
            if (m_an == null) return;
            m_an.SetBool("onGround", true);
            m_an.SetBool("flying", false);
            m_an.SetFloat("forward_speed", 0f);
            m_an.SetFloat("sideway_speed", 0f);
            m_an.SetFloat("turn_speed", 0f);
        }

        // Whether rotating the bone by +deg about the body's side axis carries the probe
        // toward the body's back: +1 if so, else -1. Decided once per key, then cached.
        private float BackSign(Transform bone, Transform probe, float deg, string key)
        {
            // The sign is read from whatever pose the bone is in on first call; later pose or
            // angle changes do not re-decide it.
            float s; if (m_sign.TryGetValue(key, out s)) return s;
            var r0 = bone.rotation;
            var side = transform.right; var fwd = transform.forward;
            // Trial turn, undone two lines down before anything else reads the bone.
            bone.rotation = Quaternion.AngleAxis(deg, side) * r0;
            float proj = Vector3.Dot(probe.position - bone.position, fwd);
            bone.rotation = r0;
            s = proj < 0f ? 1f : -1f; m_sign[key] = s; return s;
        }

        /// <summary>Seconds to fade the pose in or out.</summary>
        public float BlendS = 0.4f;

        /// <summary>
        /// Current blend of the pose over the animated locals (0..1; negative until first set).
        /// </summary>
        public float Weight = -1f;

        private readonly Dictionary<string, KeyValuePair<Transform, Quaternion>> m_rest = new Dictionary<string, KeyValuePair<Transform, Quaternion>>();
        private readonly Dictionary<string, float> m_sign = new Dictionary<string, float>();
        private readonly Dictionary<string, Quaternion> m_anim = new Dictionary<string, Quaternion>();
        private bool m_restDone;

        private void LateUpdate()
        {
            if (!m_restDone) CaptureRest();
            float tgt = Active ? 1f : 0f;
            // First frame: a gated pose starts at its target and an ungated one at full, so
            // neither fades in on spawn.
            if (Weight < 0f) Weight = Gated ? tgt : 1f;
            // Rate is 1/BlendS per second, BlendS floored at 0.05. At 0.4 s and 0.02 s frames each
            // step is 0.05, a full fade in 20 frames.
            Weight = Mathf.MoveTowards(Weight, tgt, Time.deltaTime / Mathf.Max(0.05f, BlendS));
            // At zero weight the bones keep the animation untouched.
            if (Weight <= 0f) return;
            // Diagnostic, twice: where the feet actually sit and how much air lies under them.
            if (m_t0 < 0f) m_t0 = Time.time;
            // Logs once about 4 s and once about 8 s after the first weighted frame, and only
            // while active.
            if (m_logged < 2 && Time.time - m_t0 > 4f + 4f * m_logged && Active)
            {
                m_logged++;
                KeyValuePair<Transform, Quaternion> ql, qr;
                if (m_rest.TryGetValue("LeftFoot", out ql) && m_rest.TryGetValue("RightFoot", out qr)
                    && ql.Key != null && qr.Key != null)
                {
                    var low = ql.Key.position.y < qr.Key.position.y ? ql.Key.position : qr.Key.position;
                    RaycastHit gh;
                    string ground = Physics.Raycast(low + Vector3.up * 0.05f, Vector3.down, out gh, 20f)
                        ? (gh.distance - 0.05f).ToString("0.00") + " m (" + gh.collider.name + ")" : "more than 20 m";
                    Jotunn.Logger.LogInfo("HoverPose " + name + ": lowest foot y "
                        + low.y.ToString("0.000") + ", air under it " + ground);
                }
            }
            // Capture animated locals first, then restore the rest pose, then apply OVER it.
            foreach (var kv in m_rest) if (kv.Value.Key != null) m_anim[kv.Key] = kv.Value.Key.localRotation;
            // Offsets are laid on the rest pose rather than the clip, so they do not vary with the
            // animation; m_anim keeps the clip for the blend.
            foreach (var kv in m_rest) if (kv.Value.Key != null) kv.Value.Key.localRotation = kv.Value.Value;
            var side = transform.right; // the body's side axis: rotations are taken about it
            // Each leg: the trail first (hip, then knee), then the foot's pitch.
            foreach (var side_ in new[] { "Left", "Right" })
            {
                KeyValuePair<Transform, Quaternion> foot;
                if (!m_rest.TryGetValue(side_ + "Foot", out foot) || foot.Key == null) continue;
                KeyValuePair<Transform, Quaternion> toe;
                if (Trail && m_rest.TryGetValue(side_ + "UpLeg", out var thigh) && m_rest.TryGetValue(side_ + "Leg", out var shin)
                    && thigh.Key != null && shin.Key != null)
                {
                    // Hip before knee: the knee's sign test then sees the thigh already swung.
                    thigh.Key.rotation = Quaternion.AngleAxis(BackSign(thigh.Key, foot.Key, TrailHipDeg, side_ + "Hip") * TrailHipDeg, side) * thigh.Key.rotation;
                    shin.Key.rotation = Quaternion.AngleAxis(BackSign(shin.Key, foot.Key, TrailKneeDeg, side_ + "Knee") * TrailKneeDeg, side) * shin.Key.rotation;
                }
                m_rest.TryGetValue(side_ + "ToeBase", out toe);
                // Both foot candidates turn from this rotation, so the second try does not stack
                // on the first.
                var fr = foot.Key.rotation;
                foot.Key.rotation = Quaternion.AngleAxis(HoverToeDeg, side) * fr;
                if (toe.Key != null) // toes up: keep whichever direction raises the toe
                {
                    float y0 = toe.Key.position.y;
                    foot.Key.rotation = Quaternion.AngleAxis(-HoverToeDeg, side) * fr;
                    if (toe.Key.position.y < y0)
                        foot.Key.rotation = Quaternion.AngleAxis(HoverToeDeg, side) * fr;
                }
            }
            // Measured before blending, so it reports the full pose offset whatever Weight is.
            if (m_rest.TryGetValue("LeftUpLeg", out var l) && l.Key != null) m_thighDeg = Quaternion.Angle(l.Key.localRotation, l.Value);
            // Below full weight, eases from the animated local toward the posed one; a Weight of
            // 0.25 gives SmoothStep 0.15625.
            if (Weight < 1f) foreach (var kv in m_rest)
                    if (kv.Value.Key != null && m_anim.ContainsKey(kv.Key)) kv.Value.Key.localRotation = Quaternion.Slerp(m_anim[kv.Key], kv.Value.Key.localRotation, Mathf.SmoothStep(0f, 1f, Weight));
        }
        public float ThighDeg() { return m_thighDeg; } // diag

        // Foot pitch applied while hovering, in degrees.
        public static float HoverToeDeg = 35f;

        // Trail angles for hip and knee, in degrees.
        public static float TrailHipDeg = 12f, TrailKneeDeg = 28f;
        private float m_t0 = -1f; private int m_logged = 0; private float m_thighDeg;
        /// <summary>
        /// Matched against transform names exactly; CaptureRest waits until all eight are present.
        /// </summary>
        private static readonly string[] s_legBones = { "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" };
    }

    // Take off when something wants the folk, land when nothing does for CalmS s. Runs
    // before FefFolkHoverPose, so its Landing flag is set before the pose reads it.
    [DefaultExecutionOrder(900)]
    public class FefFolkSwitchFlight : MonoBehaviour
    {
        /// <summary>
        /// Hurt within the last 6 s keeps flight wanted; more than 3 s of calm in the air starts a
        /// landing, about 150 fixed ticks at 0.02 s.
        /// </summary>
        public const float FleeS = 6f, CalmS = 3f;
        public bool Force;                          // always want flight
        public int Takeoffs = 0, Landings = 0;

        private Character m_ch;
        private MonsterAI m_ai;
        private ZNetView m_nv;
        private FefFolkHoverPose m_hp;
        private float m_calm;
        public string Phase = "ground"; // "ground" | "air" | "landing"

        private void Awake()
        {
            m_ch = GetComponent<Character>(); m_ai = GetComponent<MonsterAI>(); m_nv = GetComponent<ZNetView>();
            m_hp = GetComponent<FefFolkHoverPose>();
        }

        /// <summary>
        /// Without a MonsterAI, flight is wanted only when forced.
        /// </summary>
        public bool Wants()
        {
            if (Force) return true;
            if (m_ai == null) return false;
            if (FefBestiaryBatch.IsScared(m_ch)) return true;
            return m_ai.GetTargetCreature() != null || m_ai.m_timeSinceHurt < FleeS;
        }

        /// <summary>
        /// Only the owner drives the switch, or every client when the ZNetView is missing or
        /// invalid.
        /// </summary>
        private void FixedUpdate()
        {
            // Takeoffs ride on the owner's client.
            if (m_ch == null || (m_nv != null && m_nv.IsValid() && !m_nv.IsOwner())) return;
            bool want = Wants(), fly = m_ch.IsFlying();
            if (m_hp == null) m_hp = GetComponent<FefFolkHoverPose>();
            if (!fly)
            {
                // Touching down from air or landing counts one landing and ends any forced
                // descent.
                if (Phase == "air" || Phase == "landing")
                {
                    Jotunn.Logger.LogInfo("SwitchFlight " + name + ": no longer flying in phase " + Phase + " (landing #" + (Landings + 1) + ")");
                    Phase = "ground"; Landings++; if (m_hp != null) m_hp.Landing = false;
                }
                // Takeoff follows in the same tick if flight is still wanted.
                if (want)
                {
                    m_ch.TakeOff();
                    Phase = "air"; Takeoffs++; m_calm = 0f;
                    Jotunn.Logger.LogInfo("SwitchFlight " + name + ": takeoff #" + Takeoffs + " (target " + (m_ai != null && m_ai.GetTargetCreature() != null ? m_ai.GetTargetCreature().name : "-") + ", forced " + Force + ")");
                }
                return;
            }
            // A renewed want aborts a landing and restarts the calm count.
            if (want) { m_calm = 0f; if (Phase == "landing") { Phase = "air"; if (m_hp != null) m_hp.Landing = false; } }
            else if (Phase == "air")
            {
                // Calm accrues only in the "air" phase.
                if ((m_calm += Time.fixedDeltaTime) > CalmS) { Phase = "landing"; if (m_hp != null) m_hp.Landing = true; }
            }
        }
        public string Status() { return "phase " + Phase + " flying " + (m_ch != null && m_ch.IsFlying()) + " wants " + Wants() + " takeoffs " + Takeoffs + " landings " + Landings; }
    }
}
