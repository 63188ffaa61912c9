using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Position-based (Verlet) cape: a two-sided grid mesh whose top row follows a back-spine bone.
    // The other particles are pulled toward the rest shape and moved by gravity and wind. Capsule
    // "bone colliders" keep the cloth out of the body.
    public class FefCapeCloth : MonoBehaviour
    {
        public CapeSpec Spec;

        private Transform m_anchor;       // Spine2, falling back to Spine1 or Spine
        private Matrix4x4 m_offset;          // world = anchor*m_offset: cape frame -> world
        private Vector3[] m_rest;             // grid rest shape in the cape frame
        private Vector3[] m_pos;              // world positions
        private Vector3[] m_prev;             // world last-frame positions
        private Vector3[] m_restW;            // rest frame transformed into world (Verlet pull target)
        private float[] m_pull;              // per particle pull toward rest: 1 pinned .. near 0 free
        private int[] m_la;
        private int[] m_lb;
        private float[] m_len;                // rest edge lengths
        private Mesh m_mesh;
        private Vector3[] m_verts;            // 2*N (both sides, one sheet — no self collision in the solver)
        private readonly List<Transform[]> m_caps = new List<Transform[]>();   // [startBone, endBone]
        private readonly List<float> m_capR = new List<float>();
        private bool m_ready;
        private float m_scale = 1;
        private Vector3 m_lastTop;
        public static int Active;
        private Player m_player;
        private MeshRenderer m_mr;
        private bool m_lod;                   // off-screen / too far state: rest pose, updated rarely
        private int m_farN;

        private static int s_camFrame = -1;
        private static Camera s_cam;
        private static Vector3 s_camPos;
        private const float FarSqr = 30 * 30f;

        public void Setup(GearBody b, CapeSpec spec, Material mat)
        {
            Spec = spec;
            float k;
            // Anchor the simulation at a stable back-spine bone, falling back to Spine1 / Spine when
            // the model does not expose Spine2.
            m_anchor = b.Bone("Spine2") ?? b.Bone("Spine1") ?? b.Bone("Spine");
            if (m_anchor == null) { enabled = false; return; }
            string anchorName = b.Bone("Spine2") != null ? "Spine2" :
                                b.Bone("Spine1") != null ? "Spine1" : "Spine";
            // Cape frame relative to the anchor bone: the inverse bind pose of the anchor times
            // the chest frame times the tuning offset, so Frame() follows the live bone pose.
            m_offset = b.Bind[anchorName].inverse * (b.Chest() * FefGearTune.Get("cape"));
            m_rest = FefGearCape.RestShape(spec, b);

            // grid topology: 13 across, 16 long
            const int W = 13, H = 16;
            // The grid indexing below assumes RestShape returns exactly W*H = 208 points in
            // row-major order.
            int n = m_rest.Length;
            m_pos = new Vector3[n]; m_prev = new Vector3[n];
            m_pull = new float[n];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    m_pull[y * W + x] = y == 0 ? 1f : (y == 1 ? 0.45f : Mathf.Lerp(0.12f, 0.025f, Mathf.Sqrt((float)y / (H - 1))));

            var la = new List<int>(); var lb = new List<int>();
            void L(int a, int b2) { la.Add(a); lb.Add(b2); }
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    if (x + 1 < W) L(i, i + 1);
                    if (y + 1 < H) L(i, i + W);
                    if (y + 1 < H && x + 1 < W) { L(i, i + W + 1); L(i + 1, i + W); }   // shear
                    // bend (one node over): needed now the mesh is a thin sheet with no volume
                    if (y + 2 < H) L(i, i + 2 * W);
                    if (x + 2 < W) L(i, i + 2);
                }
            m_la = la.ToArray(); m_lb = lb.ToArray();
            m_len = new float[m_la.Length];
            for (int e = 0; e < m_la.Length; e++)
                m_len[e] = (m_rest[m_la[e]] - m_rest[m_lb[e]]).magnitude;

            k = b.K;
            float capScale = 1f;
            if (b.HasSurf && b.Section(b.Waist(), 0, 0.04f * k, 0.4f * k,
                    out _, out float fEle, out float fEap))
                capScale = Mathf.Clamp((fEle + fEap) * 0.5f / (0.15f * k), 0.8f, 2.2f);
            // Capsule colliders along the torso and legs, widened by the waist section when the body
            // has a sculpted surface.
            void Cap(string name, string next, float r)
            {
                var a = b.Bone(name); var n2 = b.Bone(next);
                if (a != null && n2 != null) { m_caps.Add(new[] { a, n2 }); m_capR.Add(r * k); }
            }
            Cap("Hips", "Spine2", 0.15f * capScale);
            Cap("Spine2", "Neck", 0.13f * capScale);
            Cap("LeftUpLeg", "LeftLeg", 0.085f * capScale);
            Cap("RightUpLeg", "RightLeg", 0.085f * capScale);
            Cap("LeftLeg", "LeftFoot", 0.065f * capScale);
            Cap("RightLeg", "RightFoot", 0.065f * capScale);

            m_mesh = new Mesh { name = "fef_cape_" + spec.Id };
            m_mesh.MarkDynamic();
            // Vertices 0..n-1 are the front face and n..2n-1 the back face; the two sets always
            // hold identical positions.
            m_verts = new Vector3[n * 2];
            var uv = new Vector2[n * 2];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    uv[y * W + x] = uv[n + y * W + x] = new Vector2(x / (float)(W - 1), y / (float)(H - 1));
            var tris = new List<int>();
            // Thin two-sided sheet, ONE layer only: both sides share the same vertex positions and
            // differ only in winding, so there is no second surface to peek out the other way.
            for (int y = 0; y < H - 1; y++)
                for (int x = 0; x < W - 1; x++)
                {
                    int i0 = y * W + x, i1 = i0 + 1, i2 = i0 + W, i3 = i2 + 1;
                    tris.AddRange(new[] { i0, i2, i1, i1, i2, i3 });                // front
                    // Reversed winding on the back copy makes it face the other way, giving the
                    // sheet two visible sides.
                    tris.AddRange(new[] { n + i0, n + i1, n + i2, n + i1, n + i3, n + i2 });  // back
                }
            m_mesh.vertices = m_verts; m_mesh.uv = uv;
            m_mesh.SetTriangles(tris, 0);
            gameObject.AddComponent<MeshFilter>().sharedMesh = m_mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            Reset();
            m_player = GetComponentInParent<Player>();
            m_mr = mr;
            m_ready = true;
            Active++;
        }

        private void OnDestroy()
        {
            // Active only counts capes that finished Setup, so an early return in Setup does not
            // unbalance the counter.
            if (m_ready) Active--;
            if (m_mesh != null) Destroy(m_mesh);
        }

        private Matrix4x4 Frame()
        {
            return m_anchor.localToWorldMatrix * m_offset;
        }

        private void Reset()
        {
            var f = Frame();
            for (int i = 0; i < m_rest.Length; i++) m_prev[i] = m_pos[i] = f.MultiplyPoint3x4(m_rest[i]);
            m_lastTop = m_pos[0];
            // The length of the frame's X column is the anchor's world scale, used to scale edge
            // lengths and collider radii.
            m_scale = f.GetColumn(0).magnitude;
        }

        // Far / off-screen cloth: no solving, just the rest shape in the current frame. Keeps prev==pos so nothing flings when it wakes up.
        private void SnapRest(Matrix4x4 f, bool normals)
        {
            int n = m_pos.Length;
            for (int i = 0; i < n; i++) m_pos[i] = m_prev[i] = f.MultiplyPoint3x4(m_rest[i]);
            m_lastTop = m_pos[0];
            var inv0 = transform.worldToLocalMatrix;
            for (int i = 0; i < n; i++) { var lp = inv0.MultiplyPoint3x4(m_pos[i]); m_verts[i] = m_verts[n + i] = lp; }
            m_mesh.vertices = m_verts;
            if (normals) m_mesh.RecalculateNormals();
            // Fixed 4-unit bounds around the middle particle avoid recomputing bounds each frame;
            // the cape must stay within about 2 units of its middle particle or it may be culled
            // while on screen.
            m_mesh.bounds = new Bounds(inv0.MultiplyPoint3x4(m_pos[n / 2]), Vector3.one * 4f);
        }

        private void LateUpdate()
        {
            if (!m_ready || m_anchor == null) return;
            var f = Frame();
            m_scale = f.GetColumn(0).magnitude;

            // LOD: the local player's own cape is always simulated. Other capes that are not visible
            // or are far from the camera snap to the rest frame and skip the solve.
            if (m_player == null || m_player != Player.m_localPlayer)
            {
                // One camera lookup per frame shared by all capes.
                if (s_camFrame != Time.frameCount)
                {
                    s_camFrame = Time.frameCount;
                    s_cam = Camera.main;
                    s_camPos = s_cam != null ? s_cam.transform.position : Vector3.zero;
                }
                if (s_cam != null)
                {
                    if (m_mr == null) m_mr = GetComponent<MeshRenderer>();
                    // stagger the periodic rebases across capes so they don't all recalc on one frame
                    int rebase = Time.frameCount + (GetInstanceID() & 0xFFFF);

                    // 1) Renderer not visible: no solve.
                    //    One rebase every ~10 frames so something that comes on screen isn't stale.
                    if (m_mr != null && !m_mr.isVisible)
                    {
                        // The first hidden frame always snaps, so a cape leaving the screen never
                        // freezes mid-swing; after that it only re-snaps on the staggered frames.
                        if (!m_lod || rebase % 10 == 0) SnapRest(f, true);
                        m_lod = true;
                        m_farN = 0;
                        return;
                    }

                    // 2) Far from the camera: one distance test, no square root; normals every other frame
                    var dv = s_camPos - m_anchor.position;
                    if (dv.sqrMagnitude > FarSqr)
                    {
                        // Restarting the counter on entering the far state means normals are
                        // rebuilt on the first far frame.
                        if (!m_lod) m_farN = 0;
                        SnapRest(f, m_farN++ % 2 == 0);
                        m_lod = true;
                        return;
                    }
                }
                // near + on screen: the full solve.
                if (m_lod)
                {
                    m_lod = false;
                    m_farN = 0;
                    Reset();     // resume from the straight rest shape, no velocity explosion
                }
            }

            // anchor jumped this frame (teleport etc): don't drag the cape with it
            if ((f.MultiplyPoint3x4(m_rest[0]) - m_lastTop).sqrMagnitude > 4f) Reset();

            // Delta time is clamped to 1..50 ms so a hitch cannot inject a huge Verlet step.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            // more substeps on long frames
            int iters = dt > 0.025f ? 3 : 2;
            float sub = dt / iters;
            // Verlet adds acceleration as a*dt^2 per substep; e.g. a 20 ms frame with 2 substeps
            // gives 9.81*0.6*0.01^2, about 0.00059 units.
            Vector3 grav = Vector3.down * 9.81f * 0.6f * sub * sub;   // a touch less than real, cloth reads lighter
            Vector3 wind = Vector3.zero;
            try
            {
                if (EnvMan.instance != null)
                    { var wv = EnvMan.instance.GetWindForce(); wind = new Vector3(wv.x, 0, wv.z) * 0.9f * sub * sub; }
            }
            catch { }

            int n = m_pos.Length;
            const int W = 13;
            if (m_restW == null || m_restW.Length != n) m_restW = new Vector3[n];
            var rw = m_restW;                       // rest frame in world, cached once per frame
            for (int i = 0; i < n; i++) rw[i] = f.MultiplyPoint3x4(m_rest[i]);

            for (int it = 0; it < iters; it++)
            {
                // oscillating wind strength so the folds sway instead of holding still
                float layer = Mathf.Sin(Time.time * 3.1f + it) * 0.3f + 0.7f;

                for (int i = 0; i < n; i++)
                {
                    // Top-row particles (indices below W) are overwritten with the anchor rest
                    // position each substep, which is why the edge solver and Collide both skip
                    // them.
                    if (i < W) { m_pos[i] = m_prev[i] = rw[i]; continue; }   // top row: pure anchor follow, zero lag/jitter
                    Vector3 p = m_pos[i];
                    // A 0.975 factor damps the implied velocity a little every substep so the
                    // motion settles.
                    Vector3 vel = (p - m_prev[i]) * 0.975f;
                    m_prev[i] = p;
                    // Wind is scaled by particle index, so rows near the anchor catch almost none
                    // and the hem catches the most.
                    p += vel + grav + wind * layer * (i / (float)n);
                    p = Vector3.Lerp(p, rw[i], m_pull[i]);
                    m_pos[i] = p;
                }

                for (int pass = 0; pass < 3; pass++)
                {
                    for (int e = 0; e < m_la.Length; e++)
                    {
                        int a = m_la[e], b = m_lb[e];
                        Vector3 d = m_pos[b] - m_pos[a];
                        float l = d.magnitude;
                        // Near-zero-length edges are skipped to avoid dividing by zero.
                        if (l < 1e-6f) continue;
                        // Rest lengths were measured in the cape frame, so they are scaled by the
                        // frame's X-axis length; a model scaled 2x wants edges twice as long.
                        float rst = m_len[e] * m_scale;
                        Vector3 corr = d * ((l - rst) / l);
                        // Pinned ends take no correction: when one end is pinned the free end
                        // takes the whole correction, and edges between two pinned ends are
                        // skipped entirely.
                        bool pinA = a < W, pinB = b < W;
                        if (pinA && pinB) continue;
                        if (pinA) m_pos[b] -= corr;
                        else if (pinB) m_pos[a] += corr;
                        else { m_pos[a] += corr * 0.5f; m_pos[b] -= corr * 0.5f; }
                    }
                    Collide(W);
                }
            }
            m_lastTop = m_pos[0];

            var inv = transform.worldToLocalMatrix;
            for (int i = 0; i < n; i++)
            {
                Vector3 lp = inv.MultiplyPoint3x4(m_pos[i]);
                m_verts[i] = lp; m_verts[n + i] = lp;
            }
            m_mesh.vertices = m_verts;
            m_mesh.RecalculateNormals();
            m_mesh.bounds = new Bounds(inv.MultiplyPoint3x4(m_pos[n / 2]), Vector3.one * 4f);
        }

        private void Collide(int pinned)
        {
            for (int c = 0; c < m_caps.Count; c++)
            {
                var a = m_caps[c][0]; var b = m_caps[c][1];
                if (a == null || b == null) continue;
                Vector3 pa = a.position, pb = b.position;
                float r = m_capR[c] * m_scale;
                Vector3 ab = pb - pa;
                float abSqr = Mathf.Max(1e-6f, ab.sqrMagnitude);
                for (int i = pinned; i < m_pos.Length; i++)
                {
                    Vector3 p = m_pos[i];
                    // t is the clamped projection onto the segment, so the capsule ends are
                    // rounded caps.
                    float t = Mathf.Clamp01(Vector3.Dot(p - pa, ab) / abSqr);
                    Vector3 q = pa + ab * t;
                    Vector3 d = p - q;
                    float dSqr = d.sqrMagnitude;
                    if (dSqr >= r * r) continue;
                    float dist = Mathf.Sqrt(dSqr);
                    // A particle lying exactly on the capsule axis has no push direction, so it is
                    // pushed behind the character instead.
                    Vector3 n = dist > 1e-5f ? d / dist : -transform.forward;
                    m_pos[i] = q + n * r;
                }
            }
        }
    }

    // Items with sneak invisibility make the local player invisible after crouching still for a moment.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefGearEffects_Update_Patch
    {
        private static float s_next;
        private static float s_stillSince = -1;
        private static Vector3 s_lastPos;

        private static bool s_ours;
        public static bool InvisibleFromRing { get { return s_ours; } }

        private static void Postfix(Player __instance)
        {
            // Only the local player is checked, and at most every 0.2 s.
            if (__instance != Player.m_localPlayer || Time.time < s_next) return;
            s_next = Time.time + 0.2f;
            try
            {
                var pl = __instance;
                bool has = false;
                foreach (var def in FefSrdItems.Active(pl)) if (def.SneakInvisible) { has = true; break; }
                Vector3 pp = pl.transform.position;
                // Still means moving less than 5 cm (squared 0.0025) since the last 0.2 s check.
                bool still = has && pl.IsCrouching() && !pl.InAttack() && (pp - s_lastPos).sqrMagnitude < 0.0025f;
                s_lastPos = pp;
                // s_stillSince keeps the first still time while stillness continues and resets to
                // -1 as soon as it breaks.
                s_stillSince = still ? (s_stillSince < 0 ? Time.time : s_stillSince) : -1f;
                // takes effect after 0.8 s of standing still
                bool on = still && Time.time - s_stillSince >= 0.8f;
                if (on)
                {
                    // If invisibility is already present from another source, it is left alone and
                    // not marked as ours.
                    if (!FefCond.Has(pl, Cond.Invisible))
                    {
                        FefCond.Apply(pl, Cond.Invisible, 600);
                        s_ours = true;
                        pl.Message(MessageHud.MessageType.Center, FefLoc.L("You fade from sight."));
                    }
                }
                else if (s_ours)
                {
                    // Only invisibility this patch applied is removed, and only when the item,
                    // crouch or no-attack condition is lost.
                    if (!has || !pl.IsCrouching() || pl.InAttack()) { FefCond.Remove(pl, Cond.Invisible); s_ours = false; }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Gear effects: " + e.Message);
                // After an error the check backs off for 5 s so a failing call does not log every
                // 0.2 s.
                s_next = Time.time + 5f;
            }
        }
    }
}
