using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The body gear is fitted to: bone places (Bind, in the local space of the character's
    /// Visual), a surface sample of the skin in the same space, and the probes the gear models
    /// measure it with. K is the body's size against the reference human (head at 1.62).
    /// Frames are body-aligned (x right, y up, z forward) at a bone; limb frames run z along the
    /// limb with y on the back of the hand or up.
    /// </summary>
    public class GearBody
    {
        /// <summary>Height of the reference head and neck, which give K and NeckHeight.</summary>
        const float RefHead = 1.62f, RefNeck = 1.52f;

        public Transform Visual;
        public string Info = "reference body";
        /// <summary>The race body prefab worn, or null for a vanilla body.</summary>
        public string RacePrefab;
        public bool Female;
        public float K = 1f;
        public readonly Dictionary<string, Transform> Bones = new Dictionary<string, Transform>();
        /// <summary>Each bone's matrix in Visual space when the body was read.</summary>
        public readonly Dictionary<string, Matrix4x4> Bind = new Dictionary<string, Matrix4x4>();
        /// <summary>Skin points of the body's own parts, per main bone.</summary>
        public readonly Dictionary<string, Vector3[]> BoneSurf = new Dictionary<string, Vector3[]>();
        /// <summary>Skin points of the body's other parts (race looks, hair), or null.</summary>
        public Vector3[] ExtraSurf;
        /// <summary>Skin points off the arms and hands, or null.</summary>
        public Vector3[] TorsoSurf;
        /// <summary>Surf reads the body plus its extra parts.</summary>
        public bool UseFull;
        /// <summary>Surf reads the torso points only.</summary>
        public bool UseTorso;
        public SkinnedMeshRenderer SrcSmr;
        public int VertCount;
        public HeadSeatStat HeadSeat;

        public readonly List<Transform> TailBones = new List<Transform>();
        /// <summary>The tail as a chain of capsules: the two ends and the radius.</summary>
        public readonly List<KeyValuePair<Vector3[], float>> TailCaps = new List<KeyValuePair<Vector3[], float>>();
        public readonly List<float> TailRMax = new List<float>();
        public int[] TailIdx;
        public Vector3[] TailPts;
        public Vector3 TailRoot, TailTip;
        public float TailLen;
        public string TailRule = "bone name contains 'tail', not _end";
        public string TailTree = "";

        Vector3[] m_surf, m_full, m_verts;
        int[] m_main;

        /// <summary>The skin sample the probes read (see UseFull and UseTorso).</summary>
        public Vector3[] Surf
        {
            get
            {
                if (UseTorso && TorsoSurf != null) return TorsoSurf;
                if (UseFull && ExtraSurf != null && ExtraSurf.Length > 0)
                {
                    if (m_full == null)
                    {
                        m_full = new Vector3[(m_surf?.Length ?? 0) + ExtraSurf.Length];
                        m_surf?.CopyTo(m_full, 0);
                        ExtraSurf.CopyTo(m_full, m_surf?.Length ?? 0);
                    }
                    return m_full;
                }
                return m_surf ?? new Vector3[0];
            }
            set { m_surf = value; m_full = null; }
        }

        public bool HasSurf { get { return m_surf != null && m_surf.Length >= 50; } }

        public float NeckHeight { get { return P("Neck").y / RefNeck; } }
        public float HipSep { get { return (P("LeftUpLeg") - P("RightUpLeg")).magnitude; } }
        public float ShoulderSep { get { return (P("LeftArm") - P("RightArm")).magnitude; } }

        // The reference human in Visual space, arms out, facing +z, its left on -x.
        static readonly Dictionary<string, Vector3> s_ref = MakeRef();

        static Dictionary<string, Vector3> MakeRef()
        {
            var r = new Dictionary<string, Vector3>
            {
                { "Hips", new Vector3(0f, 1.00f, 0f) }, { "Spine", new Vector3(0f, 1.10f, 0f) },
                { "Spine1", new Vector3(0f, 1.22f, 0f) }, { "Spine2", new Vector3(0f, 1.34f, 0f) },
                { "Neck", new Vector3(0f, RefNeck, 0f) }, { "Head", new Vector3(0f, RefHead, 0f) },
            };
            foreach (int s in new[] { -1, 1 })
            {
                string n = s < 0 ? "Left" : "Right";
                r[n + "Shoulder"] = new Vector3(s * 0.06f, 1.46f, 0f);
                r[n + "Arm"] = new Vector3(s * 0.18f, 1.46f, 0f);
                r[n + "ForeArm"] = new Vector3(s * 0.45f, 1.46f, 0f);
                r[n + "Hand"] = new Vector3(s * 0.71f, 1.46f, 0f);
                string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
                for (int f = 0; f < 5; f++)
                {
                    float z = f == 0 ? 0.035f : 0.03f - 0.02f * (f - 1);
                    Vector3 root = f == 0 ? new Vector3(s * 0.74f, 1.445f, z) : new Vector3(s * (0.795f - 0.004f * f), 1.46f, z);
                    Vector3 dir = f == 0 ? new Vector3(s * 0.6f, 0f, 0.8f) : new Vector3(s, 0f, 0f);
                    for (int k = 1; k <= 3; k++) r[n + "Hand" + fingers[f] + k] = root + dir * (0.028f * (k - 1));
                }
                r[n + "UpLeg"] = new Vector3(s * 0.09f, 0.95f, 0f);
                r[n + "Leg"] = new Vector3(s * 0.09f, 0.52f, 0.01f);
                r[n + "Foot"] = new Vector3(s * 0.09f, 0.09f, -0.01f);
                r[n + "ToeBase"] = new Vector3(s * 0.09f, 0.02f, 0.12f);
            }
            return r;
        }

        /// <summary>The reference human: bone places only, no surface, K 1.</summary>
        public static GearBody Reference()
        {
            var b = new GearBody();
            foreach (KeyValuePair<string, Vector3> kv in s_ref) b.Bind[kv.Key] = Matrix4x4.Translate(kv.Value);
            return b;
        }

        /// <summary>The body the character wears now.</summary>
        public static GearBody Of(VisEquipment vis)
        {
            return OfWorn(vis, out _);
        }

        /// <summary>
        /// The body the character wears now: the race body when one is shown, else the vanilla
        /// body model. tag tells one body from another for the gear mesh cache.
        /// </summary>
        public static GearBody OfWorn(VisEquipment vis, out int tag)
        {
            tag = 0;
            if (vis == null) return null;
            FefRaceModelBody rb = vis.GetComponent<FefRaceModelBody>() ?? vis.GetComponentInParent<FefRaceModelBody>();
            SkinnedMeshRenderer smr = null;
            var b = new GearBody { Female = vis.m_modelIndex == 1, Info = "vanilla body" };
            if (rb != null && rb.Shown && (smr = rb.RaceBodyRenderer()) != null)
            {
                b.RacePrefab = RaceModel.PrefabFor(rb.Race, vis.m_modelIndex);
                b.Info = "race body " + (b.RacePrefab ?? rb.Race);
            }
            else smr = vis.m_bodyModel;
            b.Visual = vis.m_visual != null ? vis.m_visual.transform : vis.transform;
            b.Read(smr);
            tag = (b.Info + "|" + (smr != null && smr.sharedMesh != null ? smr.sharedMesh.name : "none") + "|" + vis.m_modelIndex).GetStableHashCode();
            return b;
        }

        /// <summary>Bones, bind places and the baked skin of a renderer, in Visual space.</summary>
        void Read(SkinnedMeshRenderer smr)
        {
            SrcSmr = smr;
            Matrix4x4 toVis = Visual.worldToLocalMatrix;
            Transform[] bones = smr != null ? smr.bones : new Transform[0];
            foreach (Transform t in bones)
            {
                if (t == null || Bones.ContainsKey(t.name)) continue;
                Bones[t.name] = t;
                Bind[t.name] = toVis * t.localToWorldMatrix;
            }
            foreach (Transform t in Visual.GetComponentsInChildren<Transform>(true))
                if (!Bones.ContainsKey(t.name) && s_ref.ContainsKey(t.name)) { Bones[t.name] = t; Bind[t.name] = toVis * t.localToWorldMatrix; }
            if (Bind.ContainsKey("Head")) K = P("Head").y / RefHead;
            Info += ", " + Bones.Count + " bones, K " + K.ToString("0.00");
            if (smr == null || smr.sharedMesh == null) return;
            var baked = new Mesh();
            smr.BakeMesh(baked, true);
            Matrix4x4 m = toVis * smr.transform.localToWorldMatrix;
            Vector3[] v = baked.vertices;
            m_verts = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) m_verts[i] = m.MultiplyPoint3x4(v[i]);
            UnityEngine.Object.Destroy(baked);
            VertCount = m_verts.Length;
            Surf = m_verts;
            BoneWeight[] bw = smr.sharedMesh.isReadable ? smr.sharedMesh.boneWeights : new BoneWeight[0];
            if (bw.Length != m_verts.Length) return;
            m_main = new int[bw.Length];
            var per = new Dictionary<string, List<Vector3>>();
            var torso = new List<Vector3>();
            for (int i = 0; i < bw.Length; i++)
            {
                m_main[i] = bw[i].boneIndex0;
                Transform t = m_main[i] < bones.Length ? bones[m_main[i]] : null;
                if (t == null) continue;
                if (!per.TryGetValue(t.name, out List<Vector3> l)) per[t.name] = l = new List<Vector3>();
                l.Add(m_verts[i]);
                string g = RaceModel.GfGroup(t.name);
                if (!g.EndsWith("arm", StringComparison.Ordinal) && !g.EndsWith("hand", StringComparison.Ordinal)) torso.Add(m_verts[i]);
            }
            foreach (KeyValuePair<string, List<Vector3>> kv in per) BoneSurf[kv.Key] = kv.Value.ToArray();
            TorsoSurf = torso.ToArray();
            var extra = new List<Vector3>();
            foreach (SkinnedMeshRenderer o in Visual.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (o == smr || o.sharedMesh == null || !o.enabled || o.name.StartsWith("fef_gear", StringComparison.Ordinal)) continue;
                var om = new Mesh();
                o.BakeMesh(om, true);
                Matrix4x4 mo = toVis * o.transform.localToWorldMatrix;
                foreach (Vector3 p in om.vertices) extra.Add(mo.MultiplyPoint3x4(p));
                UnityEngine.Object.Destroy(om);
            }
            ExtraSurf = extra.ToArray();
            Surf = m_verts;
        }

        /// <summary>Finds the tail: bones named tail, their skin points, and a capsule per bone.</summary>
        public void DetectTail()
        {
            TailBones.Clear(); TailCaps.Clear(); TailRMax.Clear();
            TailIdx = null; TailPts = null;
            if (SrcSmr == null) return;
            Transform[] bones = SrcSmr.bones;
            var tailBi = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
            {
                Transform t = bones[i];
                if (t == null || t.name.IndexOf("tail", StringComparison.OrdinalIgnoreCase) < 0 || t.name.EndsWith("_end", StringComparison.OrdinalIgnoreCase)) continue;
                if (!TailBones.Contains(t)) TailBones.Add(t);
                tailBi.Add(i);
            }
            TailTree = TailBones.Count + " tail bones" + (TailBones.Count > 0 ? " from " + TailBones[0].name : "");
            if (TailBones.Count == 0 || m_main == null) return;
            var idx = new List<int>();
            for (int i = 0; i < m_main.Length; i++) if (tailBi.Contains(m_main[i])) idx.Add(i);
            TailIdx = idx.ToArray();
            TailPts = new Vector3[TailIdx.Length];
            for (int i = 0; i < TailIdx.Length; i++) TailPts[i] = m_verts[TailIdx[i]];
            TailRoot = P(TailBones[0].name);
            TailTip = TailRoot;
            foreach (Vector3 p in TailPts) if ((p - TailRoot).sqrMagnitude > (TailTip - TailRoot).sqrMagnitude) TailTip = p;
            TailLen = (TailTip - TailRoot).magnitude;
            for (int i = 0; i < TailBones.Count; i++)
            {
                Vector3 a = P(TailBones[i].name);
                Vector3 e = i + 1 < TailBones.Count ? P(TailBones[i + 1].name) : TailTip;
                var ds = new List<float>();
                foreach (Vector3 p in TailPts) ds.Add(SegDist(p, a, e));
                ds.Sort();
                var near = ds.FindAll(d => d <= ds[ds.Count / 2] * 2f);
                float r = near.Count > 0 ? RaceModel.Pct(near, 0.5f) : 0.03f * K;
                TailCaps.Add(new KeyValuePair<Vector3[], float>(new[] { a, e }, r));
                TailRMax.Add(near.Count > 0 ? near[near.Count - 1] : r);
            }
        }

        static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        public bool Has(string bone) { return bone != null && Bind.ContainsKey(bone); }

        public Transform Bone(string bone)
        {
            return bone != null && Bones.TryGetValue(bone, out Transform t) ? t : null;
        }

        /// <summary>A bone's place; a bone the body lacks reads the reference place times K.</summary>
        public Vector3 P(string bone)
        {
            if (bone != null && Bind.TryGetValue(bone, out Matrix4x4 m)) return m.GetColumn(3);
            return bone != null && s_ref.TryGetValue(bone, out Vector3 r) ? r * K : Vector3.zero;
        }

        public string Side(bool left) { return left ? "Left" : "Right"; }

        /// <summary>A frame at c with z along fwd and y along up (made square to it), scaled by s.</summary>
        public static Matrix4x4 FrameM(Vector3 c, Vector3 fwd, Vector3 up, float s)
        {
            Vector3 z = fwd.sqrMagnitude > 1e-12f ? fwd.normalized : Vector3.forward;
            Vector3 y = up - Vector3.Dot(up, z) * z;
            if (y.sqrMagnitude < 1e-10f) y = Vector3.Cross(z, Mathf.Abs(z.x) < 0.9f ? Vector3.right : Vector3.up);
            y.Normalize();
            Vector3 x = Vector3.Cross(y, z);
            var m = new Matrix4x4();
            m.SetColumn(0, x * s); m.SetColumn(1, y * s); m.SetColumn(2, z * s);
            m.SetColumn(3, new Vector4(c.x, c.y, c.z, 1f));
            return m;
        }

        /// <summary>The same frame turned so its y runs along the given frame's z (for Section along a limb).</summary>
        public static Matrix4x4 AlongZ(Matrix4x4 m)
        {
            var r = Matrix4x4.identity;
            r.SetColumn(1, new Vector4(0f, 0f, 1f, 0f));
            r.SetColumn(2, new Vector4(0f, -1f, 0f, 0f));
            return m * r;
        }

        Matrix4x4 At(string bone) { return Matrix4x4.Translate(P(bone)); }

        public Matrix4x4 Head() { return At("Head"); }
        public Matrix4x4 Chest() { return At("Spine2"); }
        public Matrix4x4 Waist() { return At("Hips"); }

        /// <summary>The back of the hand: square to the hand and across its knuckles.</summary>
        public Vector3 Dorsal(bool left)
        {
            string s = Side(left);
            Vector3 axis = (Has(s + "HandMiddle1") ? P(s + "HandMiddle1") : P(s + "Hand") * 2f - P(s + "ForeArm")) - P(s + "Hand");
            Vector3 across = P(s + "HandIndex1") - P(s + "HandPinky1");
            Vector3 d = Vector3.Cross(axis, across) * (left ? 1f : -1f);
            return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        }

        public Matrix4x4 Hand(bool left)
        {
            string s = Side(left);
            Vector3 h = P(s + "Hand");
            Vector3 axis = Has(s + "HandMiddle1") ? P(s + "HandMiddle1") - h : h - P(s + "ForeArm");
            return FrameM(h, axis, Dorsal(left), 1f);
        }

        public Matrix4x4 Forearm(bool left)
        {
            string s = Side(left);
            Vector3 f = P(s + "ForeArm");
            return FrameM(f, P(s + "Hand") - f, Dorsal(left), 1f);
        }

        /// <summary>At the ankle, z toward the toe along the ground, y up.</summary>
        public Matrix4x4 Foot(bool left)
        {
            string s = Side(left);
            Vector3 f = P(s + "Foot"), toe = P(s + "ToeBase") - f;
            toe.y = 0f;
            return FrameM(f, toe.sqrMagnitude > 1e-8f ? toe : Vector3.forward, Vector3.up, 1f);
        }

        /// <summary>At the ankle, y up the shin to the knee, z forward.</summary>
        public Matrix4x4 Shin(bool left)
        {
            string s = Side(left);
            Vector3 f = P(s + "Foot");
            Vector3 up = (P(s + "Leg") - f).normalized;
            if (up.sqrMagnitude < 1e-8f) up = Vector3.up;
            return FrameM(f, Vector3.forward - Vector3.Dot(Vector3.forward, up) * up, up, 1f);
        }

        /// <summary>A finger segment: z to the next joint, y on the back of the hand; len its length.</summary>
        public Matrix4x4 Finger(bool left, string finger, int seg, out float len)
        {
            string s = Side(left), bn = s + "Hand" + finger + seg;
            Vector3 p = P(bn);
            Vector3 axis;
            if (seg < 3 && Has(s + "Hand" + finger + (seg + 1))) axis = P(s + "Hand" + finger + (seg + 1)) - p;
            else if (seg > 1) axis = (p - P(s + "Hand" + finger + (seg - 1))) * 0.8f;
            else axis = (p - P(s + "Hand")) * 0.4f;
            len = axis.magnitude;
            return FrameM(p, axis, Dorsal(left), 1f);
        }

        /// <summary>Is the hand closed (middle fingertip no farther out than its knuckle)? len is the fist's reach.</summary>
        public bool Fist(bool left, out float len)
        {
            string s = Side(left);
            len = 0f;
            if (!Has(s + "HandMiddle1") || !Has(s + "HandMiddle3")) return false;
            Vector3 h = P(s + "Hand"), axis = (P(s + "HandMiddle1") - h).normalized;
            float knuckle = Vector3.Dot(P(s + "HandMiddle1") - h, axis);
            float tip = Vector3.Dot(P(s + "HandMiddle3") - h, axis);
            if (tip > knuckle + 0.01f * K) return false;
            foreach (string f in new[] { "Index", "Middle", "Ring", "Pinky" })
                for (int k = 1; k <= 3; k++)
                    if (Has(s + "Hand" + f + k)) len = Mathf.Max(len, Vector3.Dot(P(s + "Hand" + f + k) - h, axis));
            len += 0.012f * K;
            return true;
        }

        /// <summary>
        /// How far along d (frame space) from p the skin reaches within a cylinder of radius r:
        /// the pct percentile of the skin points' distance along the ray, up to max. NaN with
        /// fewer than three points.
        /// </summary>
        public float Reach(Matrix4x4 frame, Vector3 p, Vector3 d, float r, float pct = 0.98f, float max = float.MaxValue)
        {
            Matrix4x4 inv = frame.inverse;
            Vector3 dn = d.normalized;
            var ts = new List<float>();
            float r2 = r * r;
            foreach (Vector3 sp in Surf)
            {
                Vector3 w = inv.MultiplyPoint3x4(sp) - p;
                float t = Vector3.Dot(w, dn);
                if (t < 0f || t > max || (w - dn * t).sqrMagnitude > r2) continue;
                ts.Add(t);
            }
            if (ts.Count < 3) return float.NaN;
            ts.Sort();
            return RaceModel.Pct(ts, pct);
        }

        /// <summary>
        /// The cross-section of the skin in a band of half height half at height y of the frame:
        /// points within maxR of near (default the frame's axis) and nearer to it than to other.
        /// Gives the centre (frame space, at y) and the half widths across x and z.
        /// </summary>
        public bool Section(Matrix4x4 frame, float y, float half, float maxR, out Vector3 c, out float rx, out float rz, Vector3? near = null, Vector3? other = null)
        {
            c = new Vector3(0f, y, 0f); rx = rz = 0f;
            Matrix4x4 inv = frame.inverse;
            Vector3 n0 = near ?? new Vector3(0f, y, 0f);
            var xs = new List<float>();
            var zs = new List<float>();
            float r2 = maxR * maxR;
            foreach (Vector3 sp in Surf)
            {
                Vector3 q = inv.MultiplyPoint3x4(sp);
                if (Mathf.Abs(q.y - y) > half) continue;
                float dx = q.x - n0.x, dz = q.z - n0.z, d2 = dx * dx + dz * dz;
                if (d2 > r2) continue;
                if (other.HasValue)
                {
                    float ox = q.x - other.Value.x, oz = q.z - other.Value.z;
                    if (ox * ox + oz * oz < d2) continue;
                }
                xs.Add(q.x); zs.Add(q.z);
            }
            if (xs.Count < 8) return false;
            xs.Sort(); zs.Sort();
            float x0 = RaceModel.Pct(xs, 0.02f), x1 = RaceModel.Pct(xs, 0.98f);
            float z0 = RaceModel.Pct(zs, 0.02f), z1 = RaceModel.Pct(zs, 0.98f);
            c = new Vector3(0.5f * (x0 + x1), y, 0.5f * (z0 + z1));
            rx = 0.5f * (x1 - x0); rz = 0.5f * (z1 - z0);
            return rx > 1e-5f && rz > 1e-5f;
        }

        /// <summary>
        /// The skin's radius around centre in n directions (angle 2π i/n from +x toward +z) in the
        /// band at height y; an empty direction takes its neighbours'. Null with too few points.
        /// </summary>
        public float[] Polar(Matrix4x4 frame, float y, float half, float maxR, int n, Vector3 centre)
        {
            Matrix4x4 inv = frame.inverse;
            var r = new float[n];
            var hit = new bool[n];
            int count = 0;
            foreach (Vector3 sp in Surf)
            {
                Vector3 q = inv.MultiplyPoint3x4(sp);
                if (Mathf.Abs(q.y - y) > half) continue;
                float dx = q.x - centre.x, dz = q.z - centre.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > maxR) continue;
                float a = Mathf.Atan2(dz, dx);
                if (a < 0f) a += 2f * Mathf.PI;
                int i = Mathf.RoundToInt(a / (2f * Mathf.PI) * n) % n;
                if (d > r[i]) r[i] = d;
                hit[i] = true;
                count++;
            }
            if (count < n) return null;
            for (int i = 0; i < n; i++)
            {
                if (hit[i]) continue;
                int a = i, b = i;
                for (int s = 1; s < n && !hit[a]; s++) a = (i - s + n) % n;
                for (int s = 1; s < n && !hit[b]; s++) b = (i + s) % n;
                r[i] = 0.5f * (r[a] + r[b]);
            }
            return r;
        }

        /// <summary>The skin points (frame space) between heights y0 and y1 within maxR of centre.</summary>
        public void BandPoints(Matrix4x4 frame, float y0, float y1, Vector3 centre, float maxR, List<Vector3> into)
        {
            Matrix4x4 inv = frame.inverse;
            foreach (Vector3 sp in Surf)
            {
                Vector3 q = inv.MultiplyPoint3x4(sp);
                if (q.y < y0 || q.y > y1) continue;
                float dx = q.x - centre.x, dz = q.z - centre.z;
                if (dx * dx + dz * dz <= maxR * maxR) into.Add(q);
            }
        }

        /// <summary>
        /// A slab across the foot at z (foot frame) of half depth half, within reach of the foot's
        /// line and between heights yLo and yHi, keeping the points nearer this foot (anchors 0
        /// and 1) than the other (anchors 2 and 3). Gives the x and y ranges; w (when given)
        /// gets the count, the median x and y, and the 98th and 2nd percentile heights.
        /// </summary>
        public bool FootSlab(Matrix4x4 foot, float z, float half, float reach, float yLo, float yHi,
            out float xLo, out float xHi, out float lo, out float hi, Vector3[] anchors, float[] w = null)
        {
            xLo = xHi = lo = hi = 0f;
            Matrix4x4 inv = foot.inverse;
            var xs = new List<float>();
            var ys = new List<float>();
            foreach (Vector3 sp in Surf)
            {
                Vector3 q = inv.MultiplyPoint3x4(sp);
                if (Mathf.Abs(q.z - z) > half || Mathf.Abs(q.x) > reach || q.y < yLo || q.y > yHi) continue;
                if (anchors != null && anchors.Length >= 4
                    && SegDist(q, anchors[2], anchors[3]) < SegDist(q, anchors[0], anchors[1])) continue;
                xs.Add(q.x); ys.Add(q.y);
            }
            if (xs.Count < 5) return false;
            xs.Sort(); ys.Sort();
            xLo = RaceModel.Pct(xs, 0.02f); xHi = RaceModel.Pct(xs, 0.98f);
            lo = ys[0]; hi = ys[ys.Count - 1];
            if (w != null && w.Length >= 5)
            {
                w[0] = xs.Count; w[1] = RaceModel.Pct(xs, 0.5f); w[2] = RaceModel.Pct(ys, 0.5f);
                w[3] = RaceModel.Pct(ys, 0.98f); w[4] = RaceModel.Pct(ys, 0.02f);
            }
            return true;
        }
    }
}
