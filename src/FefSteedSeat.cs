/*
 * Places a rider's attach point on a creature's back once, then refines it on later frames.
 * LateUpdate first tries DataSeat, which uses the mount definition and two named wing-root bones;
 * otherwise it picks a spine bone from the skinned mesh with the most bones. Either way Point is
 * parented to the character and m_done is set. After that, OntoSaddle slides the point toward a
 * saddle seat, FitRider averages the attached player's hip position over a steady window,
 * ApplyRiderFit moves the point once so those hips sit just above the rig's seat, and FollowSaddle
 * keeps easing it there; Reseat clears the flags so the sequence starts over.
 */
using System;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Seats a rider at a flying creature's back.
    ///
    /// Where the creature's data gives a seat, width comes from the wing-root
    /// bones, where the rider sits between them; otherwise the seat is taken
    /// from the spine bone nearest a point between pelvis and neck.
    /// </summary>
    public class FefSteedSeat : MonoBehaviour
    {
        /// <summary>
        /// The attach point that gets moved; every step below does nothing while it is null.
        /// </summary>
        public Transform Point;

        /// <summary>Metres from the ground to the point, last placement.</summary>
        public static float LastBackHeight;

        /// <summary>
        /// Clears the placement, saddle and fit flags so the next LateUpdate places the point from
        /// scratch; the previous hip sample need not be cleared because a zero sample count makes
        /// it ignored.
        /// </summary>
        public void Reseat()
        {
            m_done = false;
            m_onSaddle = false;
            m_fitDone = false;
            m_fitN = 0;
            m_fitAcc = Vector3.zero;
            m_fitSince = -1f;
            m_fitHave = false;
        }

        /// <summary>
        /// Returns how many seat components in the scene were reset.
        /// </summary>
        public static int ReseatAll()
        {
            int n = 0;
            foreach (FefSteedSeat s in FindObjectsOfType<FefSteedSeat>())
            {
                s.Reseat();
                n++;
            }
            return n;
        }

        /// <summary>
        /// Added to the fallback seat height when the character has a hippogriff saddle look or
        /// hippogriff wings.
        /// </summary>
        public const float HippogriffLift = 0.15f;

        /// <summary>
        /// True once the initial placement has succeeded; gates both the placement code and the
        /// saddle steps.
        /// </summary>
        private bool m_done;

        /// <summary>
        /// How far above the rig's seat the rider's hips are aimed, in world units.
        /// </summary>
        public const float HipsAboveSeat = 0.08f;
        /// <summary>
        /// Number of hip samples in the current steady run; reset to 0 whenever the hips jump.
        /// </summary>
        private int m_fitN;
        /// <summary>
        /// Sum of those samples in Point's local space, divided by m_fitN to get the average.
        /// </summary>
        private Vector3 m_fitAcc;
        private Vector3 m_fitLast;
        private bool m_fitDone;

        /// <summary>
        /// Seconds to wait after a rider is first found before sampling the hips.
        /// </summary>
        public const float RiderSettleSec = 2.5f;
        /// <summary>
        /// Used as the minimum length in seconds of a steady sample run, not as a distance.
        /// </summary>
        public const float MaxFitMove = 0.4f;

        /// <summary>
        /// Time and value of the previous hip sample, used to test the next one for steadiness.
        /// </summary>
        private float m_fitPrevT;
        /// <summary>
        /// Time the current steady run began.
        /// </summary>
        private float m_fitStart = 0f;
        private Vector3 m_fitPrev;
        private Vector3 m_fitLocal;
        private Vector3 m_fitSeatBody;
        /// <summary>
        /// True only after a fit was applied without being refused; FollowSaddle needs it.
        /// </summary>
        private bool m_fitHave;
        /// <summary>
        /// Time the rider was first found on the point; -1 means no rider is being tracked.
        /// </summary>
        private float m_fitSince = -1f;

        /// <summary>Shift along the creature's forward.</summary>
        public static float GryphonForwardShift = 1.1f;

        /// <summary>
        /// Added to the height only for a character whose name contains "Gryphon" and that has
        /// hippogriff wings.
        /// </summary>
        public static float GryphonExtraLift = -0.2f;

        /// <summary>What the last fit decided.</summary>
        public static string LastRiderFit = "";

        /// <summary>
        /// Text of FitRider's current stage, rewritten on each call.
        /// </summary>
        public static string FitState = "";

        public static float LastSaddleShift = 0f;
        /// <summary>
        /// Set once OntoSaddle has shifted the point, or has found no saddle at all.
        /// </summary>
        private bool m_onSaddle;

        private void LateUpdate()
        {
            // Leg posing runs on every frame, before and after placement.
            FefRiderLegs.Apply(GetComponentInParent<Character>(), Point);
            // Placement sets m_done, so the saddle shift starts on the following frame at the
            // earliest.
            if (m_done && !m_onSaddle && Point != null)
                OntoSaddle();
            if (m_done && m_onSaddle && Point != null)
            {
                FitRider();
                FollowSaddle();
            }
            // Everything below is the one-time placement, retried each frame until it succeeds.
            if (m_done || Point == null)
            {
                return;
            }
            Character ch = GetComponentInParent<Character>();
            if (ch == null)
            {
                return;
            }
            // the skinned mesh with the most bones
            var smr = ch
                .GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r =>
                    r.bones != null
                    && r.bones.Length > 0
                )
                .OrderByDescending(r => r.bones.Length)
                .FirstOrDefault();
            // Returns the first bone whose lower-cased name contains any of the words, so "hip"
            // also matches names like "hips_l".
            Transform Find(string[] words)
            {
                return smr.bones.FirstOrDefault(b =>
                    b != null
                    && words.Any(w => b.name.ToLowerInvariant().Contains(w))
                );
            }
            if (smr == null)
            {
                return;
            }
            // Data-driven seating wins whenever the mount definition and both wing-root bones
            // exist.
            if (DataSeat(ch, smr))
            {
                m_done = true;
                return;
            }
            // Pelvis and neck only steer which spine bone is chosen; without them the first spine
            // bone in bone order is used.
            Transform pelvis = Find(new[] { "pelvis", "hips", "hip" });
            Transform neck = Find(new[] { "neck" });
            var spines = smr.bones.Where(b =>
                b != null && b.name.ToLowerInvariant().Contains("spine")
            ).ToList();
            Transform seatBone = spines.FirstOrDefault();
            if (pelvis != null && neck != null && spines.Count > 0)
            {
                // The point 80% of the way from pelvis to neck; the spine bone nearest it becomes
                // the seat.
                Vector3 mid = Vector3.Lerp(pelvis.position, neck.position, 0.8f);
                seatBone = spines.OrderBy(b => (b.position - mid).sqrMagnitude).First();
            }
            if (seatBone == null)
            {
                return;
            }
            // Height is the seat bone plus a tenth of the character's height; for example a height
            // of 2 with hippogriff wings gives 0.2 + 0.15 = 0.35 above the bone, and a gryphon
            // then adds -0.2 for 0.15.
            float y = seatBone.position.y + ch.GetHeight() * 0.1f;
            bool gryph = ch.GetComponent<FefHippogriffWings>() != null;

            if (ch.GetComponent<FefHippoSaddleLook>() != null || gryph)
            {
                y += HippogriffLift;
            }

            if (ch.gameObject.name.IndexOf("Gryphon", StringComparison.OrdinalIgnoreCase) >= 0 && gryph)
            {
                y += GryphonExtraLift;
            }

            // Reparenting keeps the world position, so the point then rides with the character.
            Point.SetParent(ch.transform, true);
            Vector3 q = new Vector3(seatBone.position.x, y, seatBone.position.z);
            if (ch.gameObject.name.IndexOf("Gryphon", StringComparison.OrdinalIgnoreCase) >= 0 && gryph)
            {
                q += ch.transform.forward * GryphonForwardShift;
            }

            Point.position = q;
            Point.rotation = ch.transform.rotation;
            // Stored relative to the character's own origin, which is taken as the ground.
            LastBackHeight = y - ch.transform.position.y;
            m_done = true;
        }

        /// <summary>
        /// Returns false, leaving Point untouched, when the definition is missing, SeatBack is zero
        /// or less, or either wing-root bone is absent.
        /// </summary>
        private bool DataSeat(Character ch, SkinnedMeshRenderer smr)
        {
            FefMountDef fef = FefMount.Of(ch);
            if (fef == null || fef.SeatBack <= 0f)
            {
                return false;
            }
            Transform l = smr.bones.FirstOrDefault(b =>
                b != null && b.name == "bone_37_L"
            );
            Transform r = smr.bones.FirstOrDefault(b =>
                b != null && b.name == "bone_37_R"
            );
            if (l == null || r == null)
            {
                return false;
            }
            // Midpoint of the two wing roots, the base the offsets are measured from.
            Vector3 c = (l.position + r.position) * 0.5f;
            Vector3 f = ch.transform.forward;
            // Flattening the forward keeps the backward offset horizontal when the creature
            // pitches.
            f.y = 0f;
            f.Normalize();
            Point.SetParent(ch.transform, true);
            // The defined offsets are in body units and are scaled by the character's world Y
            // scale; for example SeatBack 0.3 at scale 2 puts the seat 0.6 behind the midpoint.
            float su = ch.transform.lossyScale.y;
            Point.position =
                c
                - f * (fef.SeatBack * su)
                + Vector3.up * (fef.SeatUp * su);
            Point.rotation = ch.transform.rotation;
            Transform sp0 = smr.bones.FirstOrDefault(b =>
                b != null && b.name == "T_Spine_0"
            );
            Transform hd0 = smr.bones.FirstOrDefault(b =>
                b != null && b.name == "T_Head_0"
            );
            // Diagnostic text only; nothing reads it back to place the seat.
            LastDataSeat =
                "wing roots L " +
                l.position.ToString("0.000")
                + " R " +
                r.position.ToString("0.000")
                + " span " +
                Vector3.Distance(l.position, r.position).ToString("0.000")
                + " m (raw 0.262); spine0-head0 "
                +
                (sp0 != null && hd0 != null
                    ? Vector3.Distance(sp0.position, hd0.position).ToString("0.000")
                    : "?")
                + " m (raw 0.462); char pos "
                + ch.transform.position.ToString("0.000") + " lossyScale "
                + ch.transform.lossyScale.ToString("0.000")
                + "; seat "
                + Point.position.ToString("0.000")
                + " (back "
                + fef.SeatBack.ToString("0.000")
                + " up "
                + fef.SeatUp.ToString("0.000")
                + " body units = "
                + (fef.SeatBack * su).ToString("0.000")
                + "/"
                + (fef.SeatUp * su).ToString("0.000")
                + " m); ground under body "
                + ch.transform.position.y.ToString("0.000");
            // Recorded the same way as in the fallback path, relative to the character's origin.
            LastBackHeight = Point.position.y - ch.transform.position.y;
            return true;
        }

        public static string LastDataSeat = "";

        /// <summary>
        /// Slides the point along the saddle's facing toward the saddle's seat,
        /// capped at 0.8 m.
        /// </summary>
        private void OntoSaddle()
        {
            // A hippogriff saddle look is preferred over the general saddle look.
            MonoBehaviour saddle = GetComponentInParent<FefHippoSaddleLook>();
            if (saddle == null)
                saddle = GetComponentInParent<FefSaddleLook>();
            if (saddle == null)
            {
                // With no saddle there is nothing to slide toward, so the step is marked done
                // instead of retried.
                m_onSaddle = true;
                return;
            }
            GameObject look = saddle is FefHippoSaddleLook h ? h.Look : ((FefSaddleLook)saddle).Look;
            // An inactive or missing saddle model returns without setting m_onSaddle, so this is
            // retried next frame.
            if (look == null || !look.activeInHierarchy)
            {
                return;
            }
            Renderer[] rends = look.GetComponentsInChildren<Renderer>(false);
            if (rends.Length == 0)
            {
                return;
            }
            // Bounds of all active renderers of the saddle model, starting from the first.
            Bounds b = rends[0].bounds;
            foreach (Renderer r in rends)
            {
                b.Encapsulate(r.bounds);
            }

            Transform ch = saddle.transform;
            // the rig's Seat transform, else the middle of the saddle
            FefSaddleRig touse = look.GetComponent<FefSaddleRig>();
            Vector3 seat = touse != null && touse.Seat != null ? touse.Seat.position : b.center;
            // Only the part of the offset along the saddle's forward is applied, so height and
            // sideways position keep the placement values.
            float dist = Vector3.Dot(seat - Point.position, ch.forward);
            // For example a seat 1.1 ahead is reached only to 0.8, and one 0.3 behind moves the
            // point back 0.3.
            dist = Mathf.Clamp(dist, -0.8f, 0.8f);
            Point.position += ch.forward * dist;
            LastSaddleShift = dist;
            m_onSaddle = true;
        }

        private void FitRider()
        {
            // The rider is the first player attached to this exact point.
            Player rider = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.m_attached && p.m_attachPoint == Point)
                {
                    rider = p;
                    break;
                }
            }
            // With no rider the fit state is dropped, so the next rider is waited for and sampled
            // afresh.
            if (rider == null)
            {
                m_fitDone = false;
                m_fitN = 0;
                m_fitAcc = Vector3.zero;
                m_fitSince = -1f;
                FitState = "no rider on the point";
                return;
            }
            // The settle clock starts when a rider is first seen, not on attach.
            if (m_fitSince < 0f)
            {
                m_fitSince = Time.time;
            }
            if (m_fitDone)
            {
                FitState = "done";
                return;
            }
            // locomotion is still easing into the ride at attach, and the first
            // pose sample is the standing one; do not read inside this window
            if (Time.time - m_fitSince < RiderSettleSec)
            {
                FitState =
                    "waiting for the ride pose ("
                    + (Time.time - m_fitSince).ToString("0.0")
                    + " s)";
                return;
            }

            // The fit needs a saddle rig with a Seat transform; without one it is retried every
            // frame.
            MonoBehaviour saddle = GetComponentInParent<FefHippoSaddleLook>();
            if (saddle == null)
            {
                saddle = GetComponentInParent<FefSaddleLook>();
            }
            GameObject look =
                saddle == null
                    ? null
                    : saddle is FefHippoSaddleLook h ? h.Look : ((FefSaddleLook)saddle).Look;
            FefSaddleRig rig =
                look != null ? look.GetComponent<FefSaddleRig>() : null;
            if (rig == null || rig.Seat == null)
            {
                FitState = "no saddle rig/seat";
                return;
            }
            Animator an =
                rider.m_animator != null
                    ? rider.m_animator
                    : rider.GetComponentInChildren<Animator>();
            Transform hips =
                an != null && an.isHuman
                    ? an.GetBoneTransform(HumanBodyBones.Hips)
                    : null;
            if (hips == null)
            {
                FitState = "no human hips on the rider";
                return;
            }
            // Samples are taken in Point's local space, so creature movement does not count as hip
            // movement.
            Vector3 hl = Point.InverseTransformPoint(hips.position);
            float now = Time.time;
            // Steady means the hips moved less than 0.25 units per second since the previous
            // sample; at 60 frames per second that is about 0.004 per frame.
            bool stable = m_fitN > 0 && (hl - m_fitPrev).magnitude < 0.25f * Mathf.Max(now - m_fitPrevT, 0.001f);
            // A jump discards the run so the average never mixes two poses.
            if (m_fitN > 0 && !stable)
            {
                m_fitN = 0;
                m_fitAcc = Vector3.zero;
            }
            if (m_fitN == 0)
            {
                m_fitStart = now;
            }
            m_fitPrev = hl;
            m_fitPrevT = now;
            m_fitAcc += hl;
            m_fitN++;
            FitState =
                "sampling "
                + m_fitN
                + " (still "
                + (now - m_fitStart).ToString("0.0")
                + " s, riding "
                + (now - m_fitSince).ToString("0.0")
                + " s)";

            // Settled needs at least 6 samples and a steady run of at least MaxFitMove seconds.
            bool settled = m_fitN >= 6 && now - m_fitStart >= MaxFitMove;
            // a rider who is still moving and will not settle, with some samples:
            // do not wait forever and do not fit on nothing
            bool giveUp = now - m_fitSince > 8f && m_fitN >= 3;
            if (!settled && !giveUp)
            {
                return;
            }
            // The averaged hip position that the single fit aims to move onto the seat.
            m_fitLocal = m_fitAcc / m_fitN;
            bool wasUnsettled = giveUp && !settled;
            m_fitDone = true;
            // After this no more samples are taken until the rider leaves or Reseat is called,
            // even when the fit is refused.
            ApplyRiderFit(rig, wasUnsettled ? "fit (unsettled)" : "fit");
        }

        /// <summary>
        /// Moves Point once so the averaged hips land HipsAboveSeat above the seat, or refuses and
        /// records why.
        /// </summary>
        private void ApplyRiderFit(FefSaddleRig rig, string what)
        {
            // This is the Character the component sits under, whose renderers bound the check
            // below.
            Character rider = GetComponentInParent<Character>();
            Vector3 seat = rig.Seat.position;
            Vector3 hipsWant = seat + Vector3.up * HipsAboveSeat;
            // Gap between the wanted hip spot and where the averaged hips are now in world space.
            Vector3 move = hipsWant - Point.TransformPoint(m_fitLocal);
            // A NaN or infinity in any component spoils the sum, so one test per vector covers all
            // three.
            if (float.IsNaN(move.x + move.y + move.z)
                || float.IsInfinity(move.x + move.y + move.z)
                || float.IsNaN(seat.x + seat.y + seat.z))
            {
                LastRiderFit =
                    "rider "
                    + what
                    + " refused: a number was not finite (seat "
                    + seat
                    + ", move "
                    + move
                    + ")";
                m_fitHave = false;
                return;
            }
            if (rider != null)
            {
                Renderer[] rends = rider.GetComponentsInChildren<Renderer>(false);
                if (rends.Length > 0)
                {
                    Bounds b = rends[0].bounds;
                    foreach (Renderer r in rends)
                    {
                        b.Encapsulate(r.bounds);
                    }
                    // Expand adds 0.5 to the total size, so the box grows by 0.25 on each side.
                    b.Expand(0.5f);
                    if (!b.Contains(hipsWant))
                    {
                        LastRiderFit =
                            "rider "
                            + what
                            + " refused: the hip spot "
                            + hipsWant.ToString("0.000")
                            + " is outside the mount's bounds "
                            + b.ToString();
                        m_fitHave = false;
                        return;
                    }
                }
            }
            // Moving Point by the gap moves the attached rider's hips by the same amount.
            Point.position += move;
            m_fitLast = Point.position;
            // Seat stored in the Character's local space when it exists, otherwise in world space.
            m_fitSeatBody =
                rider != null
                    ? rider.transform.InverseTransformPoint(seat)
                    : seat;
            m_fitHave = true;
            LastRiderFit =
                "rider "
                + what
                + ": hips were "
                + (-move).ToString("0.000")
                + " m off the seat (moved the point by "
                + move.ToString("0.000")
                + ")";
        }

        /// <summary>
        /// Holds the rider's hips over the seat while the creature moves.
        /// Eased and capped so a large drift is not pulled against.
        /// </summary>
        private void FollowSaddle()
        {
            // Runs only after a fit was applied and not refused.
            if (!m_fitHave || !m_fitDone)
            {
                return;
            }
            Character rider = GetComponentInParent<Character>();
            if (rider == null)
            {
                return;
            }
            MonoBehaviour saddle = GetComponentInParent<FefHippoSaddleLook>();
            if (saddle == null)
            {
                saddle = GetComponentInParent<FefSaddleLook>();
            }
            GameObject look =
                saddle == null
                    ? null
                    : saddle is FefHippoSaddleLook h ? h.Look : ((FefSaddleLook)saddle).Look;
            FefSaddleRig rig = look != null ? look.GetComponent<FefSaddleRig>() : null;
            if (rig == null || rig.Seat == null)
            {
                return;
            }
            Player rdr = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.m_attached && p.m_attachPoint == Point)
                {
                    rdr = p;
                    break;
                }
            }
            if (rdr == null)
            {
                return;
            }
            Animator an =
                rdr.m_animator != null
                    ? rdr.m_animator
                    : rdr.GetComponentInChildren<Animator>();
            Transform hips =
                an != null && an.isHuman
                    ? an.GetBoneTransform(HumanBodyBones.Hips)
                    : null;
            if (hips == null)
            {
                return;
            }
            // World offset from the hips now to the wanted spot above the seat.
            Vector3 want =
                rig.Seat.position + Vector3.up * HipsAboveSeat - hips.position;
            // Scale never goes below 1, so small creatures keep the same absolute thresholds.
            float scale = Mathf.Max(1f, rider.transform.lossyScale.y);
            // Gaps under 0.03 units per scale are left alone, so the point does not jitter.
            if (float.IsNaN(want.x + want.y + want.z)
                || want.magnitude < 0.03f * scale)
            {
                return;
            }
            // Gaps over 2.5 units per scale are refused rather than pulled toward.
            if (want.magnitude > 2.5f * scale)
            {
                LastRiderFit =
                    "rider follow refused: the hips are "
                    + want.magnitude.ToString("0.00")
                    + " m off the seat";
                return;
            }
            // Closes a frame-rate independent share of the gap: about 6.5% per frame at 60 frames
            // per second, and about 98% after one second.
            Point.position += want * (1f - Mathf.Exp(-4f * Time.deltaTime));
            m_fitLast = Point.position;
            FollowMoves++;
        }

        /// <summary>
        /// Count of frames on which FollowSaddle moved the point.
        /// </summary>
        public static int FollowMoves;
    }
}
