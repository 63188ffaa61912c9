using System;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Spread-wing flying for the hippogriff: while airborne the rig's flap / glide
    /// clips are played over its pose (a glide pose is taken from the flap clip when
    /// the rig has none), the body leans into turns and climbs, the wings grow in
    /// flight and fold against the body when saddled on the ground.
    /// </summary>
    // Runs late so its pose goes over what other components set this frame.
    [DefaultExecutionOrder(3000)]
    public class FefHippogriffWings : MonoBehaviour
    {
        // Diagnostics for the acceptance check: clips actually played, per mode.
        public static int FlapFrames, GlideFrames, OneShots;
        /// <summary>Bitmask of PelmezoHippoFlight.Mode values seen since restart.</summary>
        public static int ModesSeen;
        /// <summary>Wing span measured on the ground, divided by the creature's scale.</summary>
        public static float GroundSpan;
        /// <summary>Greatest wing span seen in the air since restart, divided by the creature's scale.</summary>
        public static float MaxFlightSpan;
        /// <summary>
        /// Static, so these figures are shared by every instance.
        /// </summary>
        public static float MaxBank, MaxPitch, MaxTurnRate;

        private Character m_c;
        private Animator m_a;
        private Transform m_hl, m_hr, m_hips;
        private Transform m_pose;

        // Clips from the rig's controller; when it has no glide, a glide pose is
        // captured from the flap clip at first airborne contact.
        private AnimationClip m_flap, m_glide, m_takeoff, m_land, m_swim;
        private AnimationClip[] m_idles;
        private Transform[] m_wing;
        private Quaternion[] m_glideRot, m_tmpRot;
        private Vector3[] m_glidePos, m_tmpPos;
        private float m_t, m_gt, m_w, m_airTime, m_holdFlap, m_lastHSpeed;
        private Quaternion m_lastLean = Quaternion.identity;
        private float m_bank, m_pitch, m_lastYaw, m_nextIdle, m_rate;

        // One-shot clip currently playing over the pose (take-off, landing, idles).
        private AnimationClip m_one;
        private float m_oneT, m_oneFrom, m_oneTo;

        private Quaternion m_baseRot, m_preRot, m_lastRot;
        private Vector3 m_basePos, m_pivot, m_prePos, m_lastPos;
        private bool m_based, m_wasAir, m_wrote, m_captured;
        private FefHippoFlight.Mode m_mode;

        /// <summary>Frames on which the glide clip's leg tuck was held under the flap clip.</summary>
        public static int LegTuckFrames;
        /// <summary>
        /// Empty rather than null so the length checks work before Setup has run.
        /// </summary>
        private Transform[] m_legs = new Transform[0];
        private Quaternion[] m_legRot = new Quaternion[0];
        private Vector3 m_hipsPos0;
        private Quaternion m_hipsRot0;
        private Quaternion m_hipsLeft;
        private bool m_sampled, m_hipsTouched;

        private FefHippoRiderLegs m_riderLegs;
        public static int AirAnimatedFrames;

        private SkinnedMeshRenderer[] m_smrs;
        private bool m_airCull;
        private AnimatorCullingMode m_cull0;

        // Wing scale reached in full flight.
        public const float FlightWingScale = 1.3f;
        private float m_size;
        public static float LastWingScale = 1f;

        /// <summary>Angle the wing humeri turn by when saddled and folded up against
        /// the body.</summary>
        public const float SaddleFoldDeg = 45f;
        /// <summary>Fold currently applied (degrees), for the acceptance check.</summary>
        public static float LastSaddleFold;
        private Transform m_humL, m_humR;
        private Tameable m_tame;
        private float m_fold;

        // Rotations as left by our last fold, so it is taken back out before it
        // becomes the base of the next one.
        private Quaternion m_foldWroteL, m_foldWroteR;
        private Quaternion m_foldPreL, m_foldPreR;
        private bool m_foldWrote;

        public static AnimationClip Find(RuntimeAnimatorController ctrl, params string[] names)
        {
            if (ctrl == null) return null;
            foreach (string n in names)
            {
                // Matches a clip name exactly or as the part after a "|" prefix; earlier names in
                // the list win over later ones.
                AnimationClip c = ctrl.animationClips.FirstOrDefault(x => x != null
                    && (x.name == n || x.name.EndsWith("|" + n)));
                if (c != null) return c;
            }
            return null;
        }

        private void Setup()
        {
            m_a = GetComponentInChildren<Animator>();
            RuntimeAnimatorController runtime = m_a != null ? m_a.runtimeAnimatorController : null;
            // Clips from the rig's controller, by their prefixed or plain names.
            m_flap = Find(runtime, "HG_WingFlap", "Fly");
            m_glide = Find(runtime, "HG_Glide", "Glide");
            m_takeoff = Find(runtime, "HG_TakeOff", "TakeOff");
            m_land = Find(runtime, "HG_Land", "Land");
            m_swim = Find(runtime, "HG_Swim", "Swim");
            m_idles = new[] { Find(runtime, "HG_IdlePreen", "IdlePreen"),
                              Find(runtime, "HG_IdleLook", "IdleLook"),
                              Find(runtime, "HG_IdleStretch", "IdleStretch") }
                .Where(x => x != null).ToArray();

            Transform[] all = GetComponentsInChildren<Transform>(true);
            m_hl = all.FirstOrDefault(t => t.name == "hand.L") ?? all.FirstOrDefault(t => t.name == "W_Hand_L");
            m_hr = all.FirstOrDefault(t => t.name == "hand.R") ?? all.FirstOrDefault(t => t.name == "W_Hand_R");
            m_hips = all.FirstOrDefault(t => t.name == "hips") ?? all.FirstOrDefault(t => t.name == "T_Spine_0");
            // Every bone under the hips, the hips included; without a hips bone, any bone named
            // with a .L or .R suffix.
            m_wing = m_hips != null
                ? m_hips.GetComponentsInChildren<Transform>(true)
                : all.Where(t => t.name.EndsWith(".L") || t.name.EndsWith(".R")).ToArray();
            m_glideRot = new Quaternion[m_wing.Length];
            m_glidePos = new Vector3[m_wing.Length];
            m_tmpRot = new Quaternion[m_wing.Length];
            m_tmpPos = new Vector3[m_wing.Length];

            // The whole leg chain, held at the glide tuck while airborne (further down).
            m_legs = all.Where(t => LegBone(t.name)).ToArray();
            m_legRot = new Quaternion[m_legs.Length];

            m_pose = m_a != null ? m_a.transform : null;
            if (m_pose != null && m_pose != transform)
            {
                m_baseRot = m_pose.localRotation;
                m_basePos = m_pose.localPosition;
                m_based = true;
                // The whole creature tilts around its hips, not around its head.
                m_pivot = m_hips != null && m_pose.parent != null
                    ? m_pose.parent.InverseTransformPoint(m_hips.position)
                    : m_basePos + Vector3.up;
            }
            m_nextIdle = Time.time + UnityEngine.Random.Range(8f, 16f);

            // Bind-pose values of the hips, restored when no clip drives them.
            if (m_hips != null)
            {
                m_hipsPos0 = m_hips.localPosition;
                m_hipsRot0 = m_hips.localRotation;
            }
        }

        // The legs, named in the hippogriff rig rather than in a stock Character rig.
        private static readonly string[] s_legBones = { "fthigh", "tibia", "tarsus", "toeM", "toeI",
                                                        "toeO", "toeB", "thigh", "shin", "cannon",
                                                        "pastern", "hoof" };
        private static bool LegBone(string n)
        {
            if (n.StartsWith("T_") && n.Contains("_Limb_")) return true;
            int d = n.LastIndexOf('.');
            // d > 0 requires a base name before the dot, e.g. "thigh.L" gives "thigh".
            return d > 0 && (n.EndsWith(".L") || n.EndsWith(".R")) && s_legBones.Contains(n.Substring(0, d));
        }

        // Makes a glide pose from the flap clip: samples it where the wingtips are
        // further apart than anywhere else it goes (its start when the rig has no
        // wingtip bones) and keeps that pose.
        private void CaptureGlideFromFlap()
        {
            float widest = -1f, at = 0f;
            // 24 samples across the cycle, so the widest pose is found to within 1/24 of the clip
            // length.
            for (int i = 0; i < 24; i++)
            {
                float t = m_flap.length * i / 24f;
                Sample(m_flap, t);
                float span = m_hl != null && m_hr != null ? Vector3.Distance(m_hl.position, m_hr.position) : 0f;
                if (span > widest) { widest = span; at = t; }
            }
            // Resampling at the widest point leaves the rig in that pose so it can be copied.
            Sample(m_flap, at);
            for (int i = 0; i < m_wing.Length; i++) { m_glideRot[i] = m_wing[i].localRotation; m_glidePos[i] = m_wing[i].localPosition; }
        }

        private void Sample(AnimationClip clip, float t)
        {
            clip.SampleAnimation(m_a.gameObject, t);
            m_sampled = true;    // the caller is now holding the hips at this pose
        }

        /// <summary>Puts the hips bone at its stock pose: where a clip has just placed
        /// it, or back to bind pose when no clip is driving it.</summary>
        private void FixHips()
        {
            if (m_hips == null) return;
            // A clip was sampled this frame: its hips rotation stays but the position is pinned to
            // bind pose, and the rotation is remembered so it can be undone later.
            if (m_sampled)
            {
                m_hips.localPosition = m_hipsPos0;
                m_hipsLeft = m_hips.localRotation;
                m_hipsTouched = true;
            }
            else if (m_hipsTouched)
            {
                // If something else wrote the hips rotation since, that one stands.
                if (m_hips.localRotation == m_hipsLeft)
                    m_hips.localRotation = m_hipsRot0;
                m_hips.localPosition = m_hipsPos0;
                m_hipsTouched = false;
            }
            m_sampled = false;
        }

        /// <summary>Plays a clip once, from <paramref name="from"/> to <paramref name="to"/>
        /// as fractions of its length.</summary>
        private void PlayOnce(AnimationClip clip, float from = 0f, float to = 1f)
        {
            if (clip == null) return;
            // A new one-shot replaces any still playing and restarts its timer.
            m_one = clip; m_oneT = 0f; m_oneFrom = from; m_oneTo = to;
            OneShots++;
            LastOneShot = clip.name;
        }
        /// <summary>Name of the last one-shot animation played (empty when none).</summary>
        public static string LastOneShot = "";

        private static readonly float[] s_beatAt = { 0.25f, 0.75f };

        private void LateUpdate()
        {
            // Runs after the animator, so the sampled clips go over its pose.
            if (m_c == null) m_c = GetComponent<Character>();
            // Setup repeats every frame until an animator is found.
            if (m_a == null) Setup();
            // Without a flap clip the component does nothing at all.
            if (m_c == null || m_a == null || m_flap == null) return;

            float dt = Time.deltaTime;
            Rigidbody body = m_c.m_body;
            // Only the owning peer decides the mode and publishes it; other peers take the owner's
            // published value.
            bool local = m_c.m_nview != null && m_c.m_nview.IsValid() && m_c.m_nview.IsOwner();
            bool air = FefHippoFlight.Airborne(m_c);

            // The owner reads the rigidbody directly; other peers use the character's velocity.
            Vector3 v = local && body != null ? body.velocity : m_c.GetVelocity();
            float hSpeed = new Vector2(v.x, v.z).magnitude;

            if (local)
            {
                FefHippoFlight.Mode mode = FefHippoFlight.Mode.Ground;
                if (air)
                {
                    // Flapping follows the speed's trend: while climbing, speeding up or
                    // still slow, the wings flap; otherwise they glide after a short hold.
                    float hAccel = (hSpeed - m_lastHSpeed) / Mathf.Max(0.001f, dt);
                    // Flapping rules: always for the first 1.6 s, when climbing faster than 0.6,
                    // when horizontal speed grows faster than 0.8 per second, or when slower than
                    // 2.5 and not sinking faster than 1.5.
                    bool gaining = m_airTime < 1.6f || v.y > 0.6f || hAccel > 0.8f
                        || (hSpeed < 2.5f && v.y > -1.5f);
                    // The 0.4 s hold keeps the wings from flickering between modes when gaining
                    // comes and goes.
                    if (gaining) m_holdFlap = 0.4f;         // keeps flapping a beat after gaining stops
                    else m_holdFlap -= dt;
                    mode = m_holdFlap > 0f ? FefHippoFlight.Mode.Flap : FefHippoFlight.Mode.Glide;
                }
                FefHippoFlight.Publish(m_c, mode);
                m_mode = mode;
            }
            else
                m_mode = FefHippoFlight.RemoteMode(m_c);    // the owner's published mode
            m_lastHSpeed = hSpeed;

            // Each mode sets bit (int)mode, so enum values must stay below 32.
            ModesSeen |= 1 << (int)m_mode;

            // A fresh take-off resets the air time and plays the take-off clip; a
            // landing plays the land clip from partway in.
            if (air && !m_wasAir) { m_airTime = 0f; PlayOnce(m_takeoff); }
            if (!air && m_wasAir) PlayOnce(m_land, 0.45f);
            m_wasAir = air;

            // In the air the animator always animates and the meshes update off
            // screen, so the creature is not culled mid-flight.
            AirCull(air);

            if (air)
            {
                if (!m_captured && m_glide == null)
                {
                    CaptureGlideFromFlap();
                    m_captured = true;
                }
                m_airTime += dt;
                float wTarget = m_mode == FefHippoFlight.Mode.Glide ? 1f : 0f;
                // Blending between flap and glide takes 0.4 s either way.
                m_w = Mathf.MoveTowards(m_w, wTarget, dt * 2.5f);

                // In the glide the wings stay at the stock rig's spread either way.
                if (m_w > 0f)
                {
                    if (m_glide != null)
                    {
                        m_gt += dt;
                        // The 0.05 floor keeps Mathf.Repeat off a zero length.
                        Sample(m_glide, Mathf.Repeat(m_gt, Mathf.Max(0.05f, m_glide.length)));
                        // The glide result is copied out now because the flap sample below
                        // overwrites the same bones before the blend.
                        for (int i = 0; i < m_wing.Length; i++) { m_tmpRot[i] = m_wing[i].localRotation; m_tmpPos[i] = m_wing[i].localPosition; }
                    }
                    else
                    {
                        Array.Copy(m_glideRot, m_tmpRot, m_wing.Length);
                        Array.Copy(m_glidePos, m_tmpPos, m_wing.Length);
                    }
                }

                // Flapping: the flap clip, played faster while climbing.
                if (m_w < 1f)
                {
                    // Vertical speed 0 to 4 maps to 0.8x to 1.4x playback; climbing at 2 plays at
                    // 1.1x.
                    float climb = Mathf.Clamp01(v.y / 4f);
                    float step = dt * Mathf.Lerp(0.8f, 1.4f, climb);
                    m_t += step;
                    float len = Mathf.Max(0.05f, m_flap.length);
                    float p0 = Mathf.Repeat(m_t - step, len), p1 = Mathf.Repeat(m_t, len);
                    // Order matters: the glide clip is sampled first only to read the leg
                    // rotations, the flap clip then overwrites the whole rig, and the legs are put
                    // back on top of it.
                    if (m_glide != null && m_legs.Length > 0)
                    {
                        // Legs keep the glide clip's tuck while the flap clip plays.
                        Sample(m_glide, Mathf.Repeat(m_gt, Mathf.Max(0.05f, m_glide.length)));
                        for (int i = 0; i < m_legs.Length; i++) m_legRot[i] = m_legs[i].localRotation;
                        Sample(m_flap, p1);
                        for (int i = 0; i < m_legs.Length; i++) m_legs[i].localRotation = m_legRot[i];
                        LegTuckFrames++;
                    }
                    else
                        Sample(m_flap, p1);

                    // A wing-beat sound at each beat point the cycle passed this frame.
                    foreach (float b in s_beatAt)
                    {
                        float f = len * b;
                        // A beat point f is passed when it lies in (p0, p1]; when p1 < p0 the
                        // cycle wrapped this frame, so the stretch is (p0, len) plus [0, p1]. With
                        // len 1, p0 0.7 and p1 0.3, both 0.75 and 0.25 sound once.
                        if (p1 < p0 ? (p0 < f || p1 >= f) : (p0 < f && p1 >= f))
                            FefHippoSounds.WingBeat(m_c);
                    }
                    FlapFrames++;
                }
                else GlideFrames++;

                // Blend the glide pose in by its weight.
                if (m_w > 0f)
                    for (int i = 0; i < m_wing.Length; i++)
                    {
                        m_wing[i].localRotation = m_w >= 1f ? m_tmpRot[i] : Quaternion.Slerp(m_wing[i].localRotation, m_tmpRot[i], m_w);
                        m_wing[i].localPosition = m_w >= 1f ? m_tmpPos[i] : Vector3.Lerp(m_wing[i].localPosition, m_tmpPos[i], m_w);
                    }
                // Lean runs after this and derives the turn rate from m_lastYaw; pinning it here
                // keeps that rate at zero for the first 0.1 s of flight, so ground turning does
                // not show up as banking.
                if (m_airTime < 0.1f) m_lastYaw = transform.eulerAngles.y;
            }
            else
            {
                // The glide weight drops straight to zero on the ground, with no blend.
                m_w = 0f;

                // On the ground: the swim clip in water, otherwise now and then an idle
                // clip while standing still.
                if (m_swim != null && m_c.IsSwimming())
                {
                    m_gt += dt;
                    Sample(m_swim, Mathf.Repeat(m_gt, Mathf.Max(0.05f, m_swim.length)));
                }
                else if (m_idles.Length > 0 && m_one == null && Time.time > m_nextIdle)
                {
                    m_nextIdle = Time.time + UnityEngine.Random.Range(8f, 16f);
                    // The timer is rearmed even when the creature is not idle, so a missed chance
                    // waits another 8 to 16 s.
                    if (hSpeed < 0.1f && m_c.IsOnGround() && !m_c.InAttack())
                        PlayOnce(m_idles[UnityEngine.Random.Range(0, m_idles.Length)]);
                }
            }

            // A one-shot in progress runs over the pose above. On the ground any but
            // the landing stops the moment the creature moves about or attacks.
            if (m_one != null)
            {
                // Only on the ground, and never for the landing clip; in the air nothing cuts a
                // one-shot short.
                if (!air && m_one != m_land && (hSpeed > 0.3f || m_c.InAttack())) m_one = null;
                else
                {
                    m_oneT += dt;
                    // Play window in seconds. A 2 s land clip from 0.45 to 1 starts 0.9 s in and
                    // runs 1.1 s.
                    float len = m_one.length * (m_oneTo - m_oneFrom);
                    if (m_oneT >= len) m_one = null;
                    else Sample(m_one, m_one.length * m_oneFrom + m_oneT);
                }
            }

            // Hips settled after every clip has had its say.
            FixHips();

            Lean(air, v, dt);
            WingSize(air, dt);
            if (m_hl != null && m_hr != null)
            {
                // The 0.01 floor keeps a zero scale from dividing by zero.
                float span = Vector3.Distance(m_hl.position, m_hr.position) /
                             Mathf.Max(0.01f, transform.lossyScale.x);
                if (air) MaxFlightSpan = Mathf.Max(MaxFlightSpan, span);
                else GroundSpan = span;
            }

            SaddleFold(air, dt);

            // The rider's legs.
            if (m_riderLegs == null) m_riderLegs = new FefHippoRiderLegs(m_c);
            m_riderLegs.Update(dt);
        }

        /// <summary>Swaps the animator's culling between its previous mode (reinstated
        /// on landing) and always-animate while airborne.</summary>
        private void AirCull(bool air)
        {
            // Only a change between ground and air touches the animator and renderers.
            if (air == m_airCull)
            {
                if (air) AirAnimatedFrames++;
                return;
            }
            if (m_smrs == null) m_smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (air)
            {
                // The previous culling mode is saved only on take-off, so landing gets back the
                // one in use before.
                m_cull0 = m_a.cullingMode;
                m_a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            else m_a.cullingMode = m_cull0;
            foreach (SkinnedMeshRenderer smr in m_smrs)
                if (smr != null) smr.updateWhenOffscreen = air;
            m_airCull = air;
        }

        /// <summary>Current wing span, tip to tip, divided by the creature's scale.</summary>
        public float SpanNow()
        {
            return m_hl != null && m_hr != null
                ? Vector3.Distance(m_hl.position, m_hr.position) /
                  Mathf.Max(0.01f, transform.lossyScale.x)
                : 0f;
        }

        /// <summary>The wings grow while airborne and settle back on the ground - the
        /// humeri are the wing's roots, so scaling one scales the whole wing.</summary>
        private void WingSize(bool air, float dt)
        {
            if (m_humL == null)
            {
                Transform[] all = GetComponentsInChildren<Transform>(true);
                m_humL = all.FirstOrDefault(t => t.name == "humerus.L") ?? all.FirstOrDefault(t => t.name == "W_Upper_L");
                m_humR = all.FirstOrDefault(t => t.name == "humerus.R") ?? all.FirstOrDefault(t => t.name == "W_Upper_R");
            }
            if (m_humL == null || m_humR == null) return;
            m_size = Mathf.MoveTowards(m_size, air ? 1f : 0f, dt * 1.5f);
            // m_size takes about 0.67 s to go from 0 to 1; halfway the wings are at 1.15 scale.
            float s = Mathf.Lerp(1f, FlightWingScale, Mathf.SmoothStep(0f, 1f, m_size));
            m_humL.localScale = m_humR.localScale = Vector3.one * s;
            LastWingScale = s;
        }

        /// <summary>When the creature is wearing its saddle on the ground, folds the
        /// wings (humeri, root of each wing) up to 45 degrees each against the body,
        /// turning each humerus about the body's forward axis toward its own side.</summary>
        private void SaddleFold(bool air, float dt)
        {
            if (m_humL == null)
            {
                Transform[] all = GetComponentsInChildren<Transform>(true);
                m_humL = all.FirstOrDefault(t => t.name == "humerus.L") ?? all.FirstOrDefault(t => t.name == "W_Upper_L");
                m_humR = all.FirstOrDefault(t => t.name == "humerus.R") ?? all.FirstOrDefault(t => t.name == "W_Upper_R");
            }
            if (m_tame == null) m_tame = GetComponent<Tameable>();
            if (m_humL == null || m_humR == null) return;

            bool saddled = m_tame != null && m_tame.m_saddle != null
                           && m_tame.m_saddle.gameObject.activeInHierarchy;
            // The fold opens or closes fully in 0.5 s.
            m_fold = Mathf.MoveTowards(m_fold, saddled && !air ? 1f : 0f, dt * 2f);

            // Take back our own last fold before the animator writes these bones
            // again, or it would become the base this frame's fold is built on.
            if (m_foldWrote)
            {
                // Each humerus is only restored when it still holds our own fold; if the animator
                // wrote it since, its value is the new base.
                if (m_humL.localRotation == m_foldWroteL) m_humL.localRotation = m_foldPreL;
                if (m_humR.localRotation == m_foldWroteR) m_humR.localRotation = m_foldPreR;
            }
            m_foldWrote = false;

            LastSaddleFold = m_fold * SaddleFoldDeg;
            if (m_fold <= 0f) return;

            Vector3 fwd = transform.forward;
            Vector3 right = transform.right;
            Vector3 center = transform.position;
            m_foldPreL = m_humL.localRotation;
            m_foldPreR = m_humR.localRotation;
            foreach (Transform h in new[] { m_humL, m_humR })
            {
                // Which side the bone is on comes from its offset along the body's right axis.
                // Mathf.Sign gives 1 for zero, so a bone on the centre line counts as the right
                // side.
                float side = Mathf.Sign(Vector3.Dot(h.position - center, right));
                // Rotation is applied in world space about the body's forward axis, so the fold
                // direction does not depend on the bone's local axes. The left and right sides
                // turn in opposite directions.
                h.rotation = Quaternion.AngleAxis(-side * LastSaddleFold, fwd) * h.rotation;
            }
            m_foldWroteL = m_humL.localRotation;
            m_foldWroteR = m_humR.localRotation;
            m_foldWrote = true;
        }

        private void Lean(bool air, Vector3 v, float dt)
        {
            if (!m_based) return;

            float yaw = transform.eulerAngles.y;
            float rate = Mathf.DeltaAngle(m_lastYaw, yaw) / Mathf.Max(0.001f, dt);
            m_lastYaw = yaw;
            // Frame-rate independent smoothing: at 60 fps each frame moves about 5 % of the way to
            // the new rate. On the ground the rate drops straight to zero.
            m_rate = air ? Mathf.Lerp(m_rate, rate, 1f - Mathf.Exp(-3f * dt)) : 0f;

            // Turning at 40 degrees per second banks 14 degrees; from about 80 degrees per second
            // it stays at the 28 degree limit.
            float bank = air ? Mathf.Clamp(-m_rate * 0.35f, -28f, 28f) : 0f;
            // Climbing at 2 pitches the nose by -6 degrees; from a vertical speed of 5 it stays at
            // 15 degrees.
            float pitch = air ? Mathf.Clamp(-v.y * 3f, -15f, 15f) : 0f;
            m_bank = Mathf.Lerp(m_bank, bank, 1f - Mathf.Exp(-6f * dt));
            m_pitch = Mathf.Lerp(m_pitch, pitch, 1f - Mathf.Exp(-3f * dt));
            if (air)
            {
                MaxBank = Mathf.Max(MaxBank, Mathf.Abs(m_bank));
                MaxPitch = Mathf.Max(MaxPitch, Mathf.Abs(m_pitch));
                if (m_airTime > 0.3f) MaxTurnRate = Mathf.Max(MaxTurnRate, Mathf.Abs(m_rate));
            }

            Quaternion baseRot = m_pose.localRotation;
            Vector3 basePos = m_pose.localPosition;
            // Where the pose still holds our last lean, take it back out before
            // deriving this frame from it.
            if (m_wrote) baseRot = baseRot == m_lastRot ? m_preRot : Quaternion.Inverse(m_lastLean) * baseRot;
            // Position is only put back when it is still what we wrote; a fresh value from
            // elsewhere is taken as the new base.
            if (m_wrote && basePos == m_lastPos) basePos = m_prePos;
            m_preRot = baseRot;
            m_prePos = basePos;

            // Below 0.05 degrees on both axes the lean counts as level.
            if (Mathf.Abs(m_bank) < 0.05f && Mathf.Abs(m_pitch) < 0.05f)
            {
                // Level again: hand the bone back to the animator.
                if (m_wrote)
                {
                    m_pose.localRotation = baseRot;
                    m_pose.localPosition = basePos;
                }
                m_wrote = false;
                return;
            }

            Quaternion lean = Quaternion.Euler(m_pitch, 0f, m_bank);
            m_lastLean = lean;
            m_pose.localRotation = m_lastRot = lean * baseRot;
            // The position swings around the hips pivot, so the body tilts in place instead of
            // sliding. With pivot (0,1,0) and base (0,0,0), a 15 degree pitch moves the bone by
            // about 0.26 sideways from the pivot's line.
            m_pose.localPosition = m_lastPos = m_pivot + lean * (basePos - m_pivot);
            m_wrote = true;
        }
    }
}
