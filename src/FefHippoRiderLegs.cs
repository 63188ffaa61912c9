/*
 * Once per frame, Update runs Init on first use to pick out the body mesh's wing-weighted
 * vertices, finds the mounted rider, and restores each thigh before applying a new turn. At most
 * every 0.3 s of game time, Solve skins those vertices on the CPU for the current pose. It keeps
 * the ones within a padded box around each leg and picks per-leg yaw and roll targets by comparing
 * Hits counts. The targets are eased in at 60 degrees per second and applied in world space to the
 * thigh bone. CountHits is a separate static count that uses a baked mesh instead of this
 * skinning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Keeps a mounted rider's legs clear of the steed's wings. The wing vertices of the body
    // mesh are skinned on the CPU, the ones near each leg are counted against capsules along
    // thigh, shin and foot, and the thigh is turned (yaw, then roll) by the cheapest amount that
    // leaves the fewest of them inside.
    public class FefHippoRiderLegs
    {
        /// <summary>
        /// Capsule radii in metres for thigh, shin and foot; Solve widens each by Margin, while
        /// CountHits tests the bare radii.
        /// </summary>
        public const float ThighR = 0.085f, ShinR = 0.065f, FootR = 0.055f, Margin = 0.02f;

        // Candidate turns in degrees, tried for every combination of yaw and roll.
        static readonly float[] s_yaw = { 0, 5, 10, 15, 20, 26, 32 };
        static readonly float[] s_roll = { 0, 8, 16 };
        /// <summary>
        /// Shared by every instance: the larger eased angles from the latest Update, the number of
        /// solves, and the summed hit counts before and after turning from the latest solve.
        /// </summary>
        public static float LastYaw, LastRoll;
        public static int Solves, LastHitsBefore = -1, LastHitsAfter = -1;

        readonly Character m_hg;
        SkinnedMeshRenderer m_smr;
        Transform[] m_bones;
        Matrix4x4[] m_bind;
        /// <summary>
        /// Bind-pose positions of the wing vertices only, index-aligned with m_w so Skin(k) pairs
        /// m_v[k] with m_w[k].
        /// </summary>
        Vector3[] m_v;
        BoneWeight[] m_w;
        /// <summary>
        /// m_ready marks that Init has run, so a failed setup is not retried; m_failed then makes
        /// Update return at once for good.
        /// </summary>
        bool m_ready, m_failed;

        Player m_rider;
        /// <summary>
        /// Per-leg bones, index 0 left and 1 right, looked up again whenever the rider changes.
        /// </summary>
        Transform[] m_up = new Transform[2], m_knee = new Transform[2], m_ankle = new Transform[2], m_toe = new Transform[2];
        /// <summary>
        /// Eased angles currently applied and targets from the latest Solve, in degrees; the
        /// targets are always zero or positive.
        /// </summary>
        readonly float[] m_yaw = new float[2], m_roll = new float[2], m_wantYaw = new float[2], m_wantRoll = new float[2];
        /// <summary>
        /// m_pre is the thigh's local rotation before this frame's turn and m_wrote the one after,
        /// so the next Update can tell whether the animation has replaced it.
        /// </summary>
        readonly Quaternion[] m_pre = new Quaternion[2], m_wrote = new Quaternion[2];
        bool m_didWrite;
        float m_next;
        /// <summary>
        /// Skinning matrices for bone indices below 256, computed lazily by M; m_have marks entries
        /// valid since Solve last cleared it.
        /// </summary>
        readonly Matrix4x4[] m_mtx = new Matrix4x4[256];
        readonly bool[] m_have = new bool[256];
        /// <summary>
        /// Scratch buffer for the four leg points, shared by Solve and Update.
        /// </summary>
        readonly Vector3[] m_leg = new Vector3[4];

        public FefHippoRiderLegs(Character hg) => m_hg = hg;

        // Bones that belong to the wings, by name.
        static bool WingBone(string n)
        {
            // Lower-casing lets the lower-case prefixes also match names such as "W_Upper_L" or
            // "humerus.L".
            n = n.ToLowerInvariant();
            return n.StartsWith("w_") || n.StartsWith("humerus") || n.StartsWith("forearm") || n.StartsWith("hand.")
                || n.StartsWith("prim") || n.StartsWith("sec") || n.StartsWith("shoulder");
        }

        // The body mesh: the largest active renderer that runs a wing root bone.
        public static SkinnedMeshRenderer Body(Character hg) => hg.GetComponentsInChildren<SkinnedMeshRenderer>(false)
            .Where(r => r.sharedMesh != null && r.bones != null
                && r.bones.Any(b => b != null && (b.name == "humerus.L" || b.name == "W_Upper_L")))
            .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();

        void Init()
        {
            m_ready = true;
            m_smr = Body(m_hg);
            // Without CPU-readable mesh data there are no vertices to skin, so the instance gives
            // up.
            if (m_smr == null || !m_smr.sharedMesh.isReadable) { m_failed = true; return; }
            Mesh mesh = m_smr.sharedMesh;
            m_bones = m_smr.bones;
            m_bind = mesh.bindposes;
            var isWing = m_bones.Select(b => b != null && WingBone(b.name)).ToArray();
            var vs = mesh.vertices; var ws = mesh.boneWeights;
            var pv = new List<Vector3>(); var pw = new List<BoneWeight>();
            // Stops at the shorter of the two arrays, so a mesh without bone weights yields no
            // vertices and fails below.
            for (int i = 0; i < vs.Length && i < ws.Length; i++)
            {
                // Only the first influence decides wing membership; an index past the bone array
                // is skipped.
                if (ws[i].boneIndex0 < isWing.Length && isWing[ws[i].boneIndex0]) { pv.Add(vs[i]); pw.Add(ws[i]); }
            }
            m_v = pv.ToArray(); m_w = pw.ToArray();
            if (m_v.Length == 0) m_failed = true;
        }

        // Mounted: the rider's attach point is the mount's saddle attach point.
        public static Player RiderOf(Character hg)
        {
            Sadle saddle = hg != null ? hg.GetComponent<Tameable>()?.m_saddle : null;
            if (saddle == null || saddle.m_attachPoint == null) return null;
            // The rider is the first attached player whose attach point is the saddle's; if none
            // is found, the result is null.
            return Player.GetAllPlayers().FirstOrDefault(p => p != null && p.m_attached
                && p.m_attachPoint == saddle.m_attachPoint);
        }

        /// <summary>
        /// Looks up the leg bones when the rider changes and reports whether thigh, knee and ankle
        /// exist; the toe may be missing.
        /// </summary>
        bool Legs(Player p)
        {
            if (p != m_rider)
            {
                m_rider = p;
                var side = new[] { "Left", "Right" };
                for (int i = 0; i < 2; i++)
                {
                    m_up[i] = Utils.FindChild(p.transform, side[i] + "UpLeg");
                    m_knee[i] = Utils.FindChild(p.transform, side[i] + "Leg");
                    m_ankle[i] = Utils.FindChild(p.transform, side[i] + "Foot");
                    m_toe[i] = Utils.FindChild(p.transform, side[i] + "ToeBase");
                    // A new rider starts from zero angles so that the previous rider's turn is not
                    // eased onto them.
                    m_yaw[i] = m_roll[i] = m_wantYaw[i] = m_wantRoll[i] = 0f;
                }
                // Stops Update from restoring rotations saved on a different skeleton.
                m_didWrite = false;
            }
            return m_up.All(t => t != null) && m_knee.All(t => t != null) && m_ankle.All(t => t != null);
        }

        // Four points out along the leg: thigh, knee, ankle and the boot.
        void Points(int i, Vector3[] pts)
        {
            pts[0] = m_up[i].position;
            pts[1] = m_knee[i].position;
            pts[2] = m_ankle[i].position;
            // Without a toe bone, the toe is placed 0.12 m past the ankle along the knee-to-ankle
            // direction.
            Vector3 toe = m_toe[i] != null ? m_toe[i].position : pts[2] + (pts[2] - pts[1]).normalized * 0.12f;
            // The boot tip lies 60% further along ankle-to-toe; with the ankle at 0 and the toe at
            // 0.1, the tip is at 0.16.
            pts[3] = toe + (toe - pts[2]) * 0.6f;
        }

        /// <summary>
        /// Projects p onto ab, clamps the parameter to 0..1 and measures to that point; with
        /// a=(0,0,0), b=(1,0,0) and p=(2,1,0), t clamps to 1 and the distance is 1. The Max keeps a
        /// zero-length segment from dividing by zero, which turns it into the distance to a.
        /// </summary>
        static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        // Wing vertices still inside a leg turned about its thigh by this rotation.
        static int Hits(List<Vector3> wing, Vector3[] leg, Quaternion turn, float margin)
        {
            Vector3 pivot = leg[0];
            // The thigh root stays put and the other three points rotate about it by the same
            // turn, so the leg moves as one rigid piece.
            Vector3 t1 = pivot + turn * (leg[1] - pivot), t2 = pivot + turn * (leg[2] - pivot), t3 = pivot + turn * (leg[3] - pivot);
            int n = 0;
            foreach (Vector3 v in wing)
            {
                // A vertex counts once even when it lies inside more than one capsule.
                if (SegDist(v, pivot, t1) < ThighR + margin || SegDist(v, t1, t2) < ShinR + margin
                    || SegDist(v, t2, t3) < FootR + margin) n++;
            }
            return n;
        }

        // The turn for a leg: yaw about the steed's up axis, roll about its forward axis, both
        // signed so that they move the leg away from the steed's side it hangs on.
        Quaternion Turn(int i, float yaw, float roll, Vector3[] leg)
        {
            Transform hg = m_hg.transform;
            Vector3 up = hg.up, fwd = hg.forward;
            // s is +1 when the thigh root is on the steed's right and -1 when it is on the left.
            float s = Mathf.Sign(Vector3.Dot(leg[0] - hg.position, hg.right));
            if (s == 0) s = i == 0 ? -1f : 1f;   // on the midline: fall back to the usual left/right
            Vector3 outward = hg.right * s;
            // Cross(up, d) is the direction a positive turn about up moves the ankle, so the sign
            // picks the yaw that moves the ankle outward; roll below does the same for the knee
            // about forward.
            float yawSign = Mathf.Sign(Vector3.Dot(Vector3.Cross(up, leg[2] - leg[0]), outward));
            if (yawSign == 0) yawSign = 1f;
            float rollSign = Mathf.Sign(Vector3.Dot(Vector3.Cross(fwd, leg[1] - leg[0]), outward));
            if (rollSign == 0) rollSign = 1f;
            // In the product, roll acts on the leg first and yaw second.
            return Quaternion.AngleAxis(yawSign * yaw, up) * Quaternion.AngleAxis(rollSign * roll, fwd);
        }

        /// <summary>
        /// Linear blend skinning: each influence's bone matrix times its bind pose maps the
        /// bind-space vertex to world space, and the results are summed by weight.
        /// </summary>
        Vector3 Skin(int k)
        {
            BoneWeight w = m_w[k]; Vector3 v = m_v[k];
            Vector3 p = M(w.boneIndex0).MultiplyPoint3x4(v) * w.weight0;
            if (w.weight1 > 0f) p += M(w.boneIndex1).MultiplyPoint3x4(v) * w.weight1;
            if (w.weight2 > 0f) p += M(w.boneIndex2).MultiplyPoint3x4(v) * w.weight2;
            if (w.weight3 > 0f) p += M(w.boneIndex3).MultiplyPoint3x4(v) * w.weight3;
            return p;
        }

        Matrix4x4 M(int b)
        {
            // An index past the cache or a null bone falls back to identity, which leaves that
            // influence at its bind position.
            if (b >= m_mtx.Length || m_bones[b] == null) return Matrix4x4.identity;
            if (!m_have[b]) { m_mtx[b] = m_bones[b].localToWorldMatrix * m_bind[b]; m_have[b] = true; }
            return m_mtx[b];
        }

        void Solve()
        {
            Solves++;
            // Clearing the cache makes the bone matrices reflect this frame's pose.
            Array.Clear(m_have, 0, m_have.Length);
            int before = 0, after = 0;
            for (int i = 0; i < 2; i++)
            {
                Points(i, m_leg);
                // The box pads the leg's extent by 0.7 m on every axis; only wing vertices inside
                // it are scored, which keeps each of the 20 candidate tests small.
                Vector3 lo = Vector3.Min(Vector3.Min(m_leg[0], m_leg[1]), Vector3.Min(m_leg[2], m_leg[3])) - Vector3.one * 0.7f;
                Vector3 hi = Vector3.Max(Vector3.Max(m_leg[0], m_leg[1]), Vector3.Max(m_leg[2], m_leg[3])) + Vector3.one * 0.7f;
                var near = new List<Vector3>();
                for (int k = 0; k < m_v.Length; k++)
                {
                    Vector3 j = Skin(k);
                    if (j.x > lo.x && j.y > lo.y && j.z > lo.z && j.x < hi.x && j.y < hi.y && j.z < hi.z) near.Add(j);
                }
                int h = Hits(near, m_leg, Quaternion.identity, Margin);
                // best starts at the rest-pose count, so a turn is adopted only when it leaves
                // strictly fewer hits, or zero hits at a lower cost; ties at a nonzero count keep
                // the earliest candidate.
                int best = h; float byaw = 0f, broll = 0f, cost = 0f;
                before += h;
                if (h > 0)
                {
                    foreach (float roll in s_roll) foreach (float yaw in s_yaw)
                    {
                        if (yaw == 0f && roll == 0f) continue;   // the rest pose, already counted
                        int n = Hits(near, m_leg, Turn(i, yaw, roll, m_leg), Margin);
                        // Roll costs 1.5 times as much as yaw: yaw 20 with no roll (cost 20) beats
                        // yaw 10 with roll 8 (cost 22) when both clear the leg.
                        float c = yaw + roll * 1.5f;
                        if (n < best || (n == best && n == 0 && c < cost)) { best = n; byaw = yaw; broll = roll; cost = c; }
                    }
                }
                // Each leg adds at most its rest count, so after never exceeds before; with no
                // hits at rest the target is zero and the leg eases back.
                after += best;
                m_wantYaw[i] = byaw; m_wantRoll[i] = broll;
            }
            LastHitsBefore = before; LastHitsAfter = after;
        }

        public void Update(float dt)
        {
            if (!m_ready) Init();
            if (m_failed) return;
            Player p = RiderOf(m_hg);
            // Clearing m_rider makes the next rider found, even the same player, look up the bones
            // again and reset the angles.
            if (p == null || !Legs(p)) { m_rider = null; return; }

            // Undo last frame's turn where the animation has not overwritten it since.
            if (m_didWrite)
                for (int i = 0; i < 2; i++)
                    if (m_up[i].localRotation == m_wrote[i]) m_up[i].localRotation = m_pre[i];
            // Restoring first keeps the turn from compounding each frame on a bone the animation
            // leaves alone; the flag is set again after this frame's write.
            m_didWrite = false;

            // Between solves the easing keeps moving toward the last targets.
            if (Time.time >= m_next) { m_next = Time.time + 0.3f; Solve(); }

            for (int i = 0; i < 2; i++)
            {
                // At 60 degrees per second, a 26 degree yaw takes about 0.43 s to reach.
                m_yaw[i] = Mathf.MoveTowards(m_yaw[i], m_wantYaw[i], dt * 60f);
                m_roll[i] = Mathf.MoveTowards(m_roll[i], m_wantRoll[i], dt * 60f);
                m_pre[i] = m_up[i].localRotation;
                if (m_yaw[i] > 0.01f || m_roll[i] > 0.01f)
                {
                    Points(i, m_leg);
                    // Multiplying the world rotation on the left turns the thigh in world space
                    // about its own pivot; the leg points are read again because the pose has
                    // moved since the last Solve.
                    m_up[i].rotation = Turn(i, m_yaw[i], m_roll[i], m_leg) * m_up[i].rotation;
                }
                // With no turn applied this equals m_pre, so next frame's restore does nothing.
                m_wrote[i] = m_up[i].localRotation;
            }
            m_didWrite = true;
            LastYaw = Mathf.Max(m_yaw[0], m_yaw[1]);
            LastRoll = Mathf.Max(m_roll[0], m_roll[1]);
        }

        // For the probe: wing vertices of the baked body mesh inside each leg segment of the
        // rider's current pose.
        public static int CountHits(Character hg, Player rider, out string detail)
        {
            detail = "";
            SkinnedMeshRenderer smr = Body(hg);
            if (smr == null || rider == null) { detail = "no body mesh or rider"; return -1; }
            Mesh src = smr.sharedMesh;
            if (!src.isReadable) { detail = "mesh not readable"; return -1; }
            Mesh baked = new Mesh();
            // Baking with scale gives vertices in the renderer's unscaled local space, so a
            // unit-scale TRS maps them to world space.
            smr.BakeMesh(baked, true);
            Matrix4x4 toWorld = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
            var vs = baked.vertices;
            // Weights and bones come from the source mesh and index the baked vertices by
            // position.
            var ws = src.boneWeights;
            var bones = smr.bones;
            int t1 = 0, t2 = 0, t3 = 0;
            string first = "";
            string[] side = { "Left", "Right" };
            for (int i = 0; i < 2; i++)
            {
                Transform upLeg = Utils.FindChild(rider.transform, side[i] + "UpLeg");
                Transform leg = Utils.FindChild(rider.transform, side[i] + "Leg");
                Transform foot = Utils.FindChild(rider.transform, side[i] + "Foot");
                Transform toe = Utils.FindChild(rider.transform, side[i] + "ToeBase");
                if (upLeg == null || leg == null || foot == null) { detail = "no leg bones"; return -1; }
                // The boot tip is built the same way as in Points.
                Vector3 footEnd = toe != null ? toe.position : foot.position + (foot.position - leg.position).normalized * 0.12f;
                footEnd = footEnd + (footEnd - foot.position) * 0.6f;
                for (int v = 0; v < vs.Length && v < ws.Length; v++)
                {
                    int bi = ws[v].boneIndex0;
                    if (bi >= bones.Length || bones[bi] == null || !WingBone(bones[bi].name)) continue;
                    Vector3 p = toWorld.MultiplyPoint3x4(vs[v]);
                    bool hit = false;
                    // The else-if chain counts each vertex against only the first segment it falls
                    // inside, but both legs are checked against every wing vertex.
                    if (SegDist(p, upLeg.position, leg.position) < ThighR) { t1++; hit = true; }
                    else if (SegDist(p, leg.position, foot.position) < ShinR) { t2++; hit = true; }
                    else if (SegDist(p, foot.position, footEnd) < FootR) { t3++; hit = true; }
                    // Records the leg side and wing bone of the first hit for the detail text.
                    if (hit && first == "") first = side[i] + " leg x " + bones[bi].name;
                }
            }
            // The temporary mesh is destroyed here; the early returns all come before it is
            // created.
            UnityEngine.Object.Destroy(baked);
            detail = "thigh " + t1 + ", shin " + t2 + ", foot " + t3 + (first != "" ? " (first: " + first + ")" : "");
            return t1 + t2 + t3;
        }
    }
}
