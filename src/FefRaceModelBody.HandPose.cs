/*
 * Derives per-hand bone directions from the skinned mesh at bind pose and later uses them to pose
 * hands and arms from the current bone rotations. MeshAxes reads vertex weights to find seam
 * centroids between the elbow, wrist, palm and the fifteen h.F bones, and stores forearm, palm and
 * per-segment directions in each bone's bind-local space on a HandSide. Ready, PalmAxis, ForeAxis
 * and Seg rotate those stored directions back into world space. MirrorFists lazily caches bone
 * arrays and both HandSide objects, then either relaxes the digits or blends them toward bind and
 * mirrors left onto right, handing players on to MirrorArmChain. HardSmooth separately welds mesh
 * vertices, majority-votes a hard flag over the edge graph and writes the result back into
 * per-vertex arrays.
 */
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Fills h.ForeB, h.PalmB, h.SegB, h.SegOk, h.SegMesh, h.AxesOk and h.Info, and returns
        /// early with only h.Info set when the mesh or the elbow, wrist and palm bones cannot be
        /// used. The mesh must be readable because its vertices and bone weights are read on the
        /// CPU.
        /// </summary>
        private void MeshAxes(HandSide h)
        {
            SkinnedMeshRenderer sm = (GripHost != null) ? GripHost.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (sm == null || sm.sharedMesh == null || !sm.sharedMesh.isReadable || h.Fore == null || h.Hand == null || h.Fore.parent == null)
            {
                h.Info = "no readable mesh";
                return;
            }
            Transform[] bs = sm.bones;
            Matrix4x4[] bp = sm.sharedMesh.bindposes;
            // Indices into sm.bones are the same indices used by the bone weights and the bind
            // poses, and a null or unskinned transform gives -1.
            System.Func<Transform, int> idx = t => (t == null) ? -1 : System.Array.IndexOf(bs, t);
            int elb = idx(h.Fore.parent), wrs = idx(h.Fore), pam = idx(h.Hand);
            // bp[wrs] and bp[pam] are indexed later, so only these two are range-checked; elb is
            // used only as a seam key.
            if (elb < 0 || wrs < 0 || pam < 0 || pam >= bp.Length || wrs >= bp.Length)
            {
                h.Info = "arm bones not skinned";
                return;
            }
            int[] f = new int[15];
            for (int i = 0; i < 15; i++)
                f[i] = idx(h.F[i]);
            var need = new System.Collections.Generic.HashSet<int> { elb, wrs, pam };
            foreach (int k in f)
                if (k >= 0)
                    need.Add(k);
            // ring sums the positions of seam vertices per unordered bone pair, with the vertex
            // count in w; rp collects the vertices that one h.F bone dominates, for LongAxis.
            var ring = new System.Collections.Generic.Dictionary<long, Vector4>();
            var rp = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3>>();
            var rp5 = new System.Collections.Generic.HashSet<int>();
            foreach (int k in f)
                if (k >= 0)
                    rp5.Add(k);
            Vector3[] vs = sm.sharedMesh.vertices;
            BoneWeight[] ws = sm.sharedMesh.boneWeights;
            int[] bi = new int[4];
            float[] bw = new float[4];
            for (int v = 0; v < vs.Length && v < ws.Length; v++)
            {
                BoneWeight w = ws[v];
                bi[0] = w.boneIndex0; bi[1] = w.boneIndex1; bi[2] = w.boneIndex2; bi[3] = w.boneIndex3;
                bw[0] = w.weight0; bw[1] = w.weight1; bw[2] = w.weight2; bw[3] = w.weight3;
                for (int a = 0; a < 4; a++)
                {
                    if (bw[a] <= 0f || !need.Contains(bi[a]))
                        continue;
                    // A vertex weighted 0.6 to an h.F bone and 0.4 to the palm goes into that
                    // bone's rp list and, since both weights reach 0.2, into the (bone, palm)
                    // ring.
                    if (bw[a] >= 0.5f && rp5.Contains(bi[a]))
                    {
                        if (!rp.TryGetValue(bi[a], out var lst))
                            rp[bi[a]] = lst = new System.Collections.Generic.List<Vector3>();
                        lst.Add(vs[v]);
                    }
                    // Each pair is visited once per vertex, and Key ignores order, so (a, b) and
                    // (b, a) share one sum.
                    for (int b = a + 1; b < 4; b++)
                    {
                        if (bw[a] >= 0.2f && bw[b] >= 0.2f && need.Contains(bi[b]))
                        {
                            long key = Key(bi[a], bi[b]);
                            // A missing key leaves sv at zero, so the first vertex starts the sum.
                            ring.TryGetValue(key, out Vector4 sv);
                            ring[key] = sv + new Vector4(vs[v].x, vs[v].y, vs[v].z, 1f);
                        }
                    }
                }
            }
            // The inverse bind pose maps bone space to mesh space, so its translation column is
            // the bone's origin in mesh space at bind.
            System.Func<int, Vector3> joint = i => (Vector3)(bp[i].inverse.GetColumn(3));
            // A seam counts only with at least three vertices; otherwise null is returned and
            // callers fall back to the child bone's joint position.
            System.Func<int, int, Vector3?> got = (a, b) =>
            {
                if (a < 0 || b < 0 || !ring.TryGetValue(Key(a, b), out Vector4 s) || s.w < 3f)
                    return null;
                return new Vector3(s.x, s.y, s.z) / s.w;
            };
            Vector3 e = got(elb, wrs) ?? joint(wrs);
            Vector3 wr = got(wrs, pam) ?? joint(pam);
            Vector3 pk = Vector3.zero;
            int pn = 0;
            // Only the first entries of groups 1 to 4 (indices 3, 6, 9, 12) feed pk; with two of
            // them found, pk is the sum of their two points divided by 2.
            for (int j = 1; j < 5; j++)
                if (f[3 * j] >= 0)
                { pk += (got(pam, f[3 * j]) ?? joint(f[3 * j])); pn++; }
            if (pn == 0)
            {
                h.Info = "no finger bones";
                return;
            }
            pk /= pn;
            // MultiplyVector applies only the bind pose's rotation and scale, so the mesh-space
            // direction ends up in the bone's local frame.
            h.ForeB = bp[wrs].MultiplyVector(wr - e).normalized;
            h.PalmB = bp[pam].MultiplyVector(pk - wr).normalized;
            // normalized returns zero for a zero vector, so coincident points leave AxesOk false.
            h.AxesOk = h.ForeB != Vector3.zero && h.PalmB != Vector3.zero;
            int segN = 0;
            for (int i = 0; i < 15; i++)
            {
                // h.F is read in groups of three: entries with i % 3 of 0 or 1 pair with the next
                // entry, and the last entry of a group pairs with the previous one, so the
                // neighbour always stays inside its group.
                h.SegOk[i] = h.F[i] != null && (i % 3 < 2 ? h.F[i + 1] != null : h.F[i - 1] != null);
                // A segment axis is taken from the mesh only when at least eight vertices are
                // dominated by that bone.
                if (h.SegOk[i] && f[i] >= 0 && f[i] < bp.Length && rp.TryGetValue(f[i], out var lst) && lst.Count >= 8)
                {
                    // The bind-time joint-to-joint direction serves only to pick the sign of the
                    // fitted axis, which LongAxis cannot determine on its own.
                    Vector3 wire = (i % 3 < 2 && f[i + 1] >= 0) ? joint(f[i + 1]) - joint(f[i])
                        : (i % 3 == 2 && f[i - 1] >= 0) ? joint(f[i]) - joint(f[i - 1]) : Vector3.zero;
                    if (wire != Vector3.zero && LongAxis(lst, out Vector3 ax))
                    {
                        if (Vector3.Dot(ax, wire) < 0)
                            ax = -ax;
                        h.SegB[i] = bp[f[i]].MultiplyVector(ax).normalized;
                        h.SegMesh[i] = true;
                        segN++;
                    }
                }
            }
            // Reports the bind wrist bend, the gap between the joint line and the seam-based palm
            // direction, how many segments got mesh axes, and whether each ring came from the mesh
            // or from joints.
            h.Info = "mesh wrist at bind " + Vector3.Angle(wr - e, pk - wr).ToString("0") + " deg, wrist joint line " +
                Vector3.Angle(joint(pam) - joint(wrs), pk - wr).ToString("0") + " deg off the palm, phalanx axes from the mesh " +
                segN + "/15 (rings: elbow " + (got(elb, wrs) != null ? "mesh" : "joint") + ", wrist " + (got(wrs, pam) != null ? "mesh" : "joint") + ")";
            Jotunn.Logger.LogInfo("RaceModel hand axes " + h.Hand.name + ": " + h.Info);
        }

        /// <summary>
        /// Finds the main direction of a point cloud by power iteration on its scatter matrix. It
        /// fails when the points coincide or the cloud is not elongated enough. pts must be
        /// non-empty; MeshAxes passes at least eight.
        /// </summary>
        private static bool LongAxis(System.Collections.Generic.List<Vector3> pts, out Vector3 ax)
        {
            ax = Vector3.zero;
            Vector3 c = Vector3.zero;
            foreach (Vector3 p in pts)
                c += p;
            c /= pts.Count;
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (Vector3 p in pts)
            {
                Vector3 d = p - c;
                xx += d.x * d.x;
                xy += d.x * d.y;
                xz += d.x * d.z;
                yy += d.y * d.y;
                yz += d.y * d.z;
                zz += d.z * d.z;
            }
            System.Func<Vector3, Vector3> m = v => new Vector3(
                xx * v.x + xy * v.y + xz * v.z, xy * v.x + yy * v.y + yz * v.z, xz * v.x + yz * v.y + zz * v.z);
            Vector3 u = new Vector3(0.577f, 0.577f, 0.577f);
            for (int i = 0; i < 40; i++)
            {
                Vector3 w = m(u);
                if (w.sqrMagnitude < 1e-20f)
                    return false;
                u = w.normalized;
            }
            float l1 = Vector3.Dot(u, m(u));
            // v2 starts perpendicular to u, crossing with the x axis unless u already lies close
            // to it.
            Vector3 v2 = Vector3.Cross(u, Mathf.Abs(u.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            for (int i = 0; i < 40; i++)
            {
                Vector3 w = m(v2);
                // Removing the u component at every step makes the iteration converge to the
                // second-largest direction.
                w -= u * Vector3.Dot(w, u);
                if (w.sqrMagnitude < 1e-20f)
                    break;
                v2 = w.normalized;
            }
            float l2 = Vector3.Dot(v2, m(v2));
            // Needs l1 of at least 3.24 times l2, so the spread along the main axis is at least
            // 1.8 times the second. With l1 = 10, l2 = 2 passes (limit 6.48) and l2 = 4 fails
            // (limit 12.96).
            if (l1 < 3.24f * Mathf.Max(l2, 1e-12f))
                return false;
            ax = u;
            return true;
        }


        /// <summary>
        /// Packs an unordered pair with the smaller index in the high part, so Key(a, b) equals
        /// Key(b, a); callers pass only non-negative indices.
        /// </summary>
        private static long Key(int a, int b)
        {
            return a < b ? ((long)a << GfNS) | (uint)b : ((long)b << GfNS) | (uint)a;
        }

        /// <summary>
        /// Lat reads entries 3 and GaNA, and RelaxFingers measures the curl sign from entries 6, 7
        /// and 8, so all of them must exist besides the mesh axes.
        /// </summary>
        private static bool Ready(HandSide h)
        {
            return h != null && h.AxesOk && h.F[3] != null && h.F[6] != null && h.F[7] != null && h.F[8] != null && h.F[GaNA] != null;
        }

        private static Vector3 PalmAxis(HandSide h)
        {
            // The bind-local palm direction turned by the hand's current world rotation gives the
            // palm direction as currently posed.
            return h.Hand.rotation * h.PalmB;
        }

        private static Vector3 ForeAxis(HandSide h)
        {
            return h.Fore.rotation * h.ForeB;
        }

        /// <summary>
        /// Returns segment i as a world vector, or zero when SegOk is false. A mesh axis is scaled
        /// to the current distance to the neighbour. A last-in-group segment without one reuses the
        /// previous segment's offset expressed in the previous bone's frame, turned by this bone's
        /// rotation.
        /// </summary>
        private static Vector3 Seg(HandSide h, int i)
        {
            if (!h.SegOk[i])
                return Vector3.zero;
            Transform[] f = h.F;
            if (h.SegMesh[i])
                return f[i].rotation * h.SegB[i] * (f[i].position - (i % 3 < 2 ? f[i + 1].position : f[i - 1].position)).magnitude;
            if (i % 3 < 2)
                return f[i + 1].position - f[i].position;
            return f[i].rotation * (Quaternion.Inverse(f[i - 1].rotation) * (f[i].position - f[i - 1].position));
        }

        private static Vector3 Lat(Transform[] f)
        {
            // This unit vector is the hinge axis for every Flex measurement and curl rotation.
            return (f[3].position - f[GaNA].position).normalized;
        }

        /// <summary>
        /// Projects both vectors onto the plane perpendicular to lat and returns the signed angle
        /// about lat. lat must be unit length for the projection to be exact, which Lat ensures.
        /// </summary>
        internal static float Flex(Vector3 a, Vector3 b, Vector3 lat)
        {
            a -= lat * Vector3.Dot(a, lat);
            b -= lat * Vector3.Dot(b, lat);
            return Vector3.SignedAngle(a, b, lat);
        }

        /// <summary>
        /// rv holds vertex positions, rtri triangle indices in threes, and wq the weld scale.
        /// Vertices with islSaved of at least 0 or vWhy of 6 are placeable; vWhy 6 marks them hard.
        /// ok, islR, vWhy, nOk and nStand are updated in place.
        /// </summary>
        internal static string HardSmooth(Vector3[] rv, int[] rtri, bool[] ok, int[] islR, int[] islSaved, byte[] vWhy, float wq, int rounds, float minFrac, ref int nOk, ref int nStand)
        {
            int nV = rv.Length;
            var key = new System.Collections.Generic.Dictionary<Vector3Int, int>();
            int[] g = new int[nV];
            for (int v = 0; v < nV; v++)
            {
                // Rounding position times wq welds nearby vertices into one group. With wq = 1000,
                // x values 0.0012 and 0.0009 both round to 1 and share a group.
                var q = new Vector3Int(Mathf.RoundToInt(rv[v].x * wq), Mathf.RoundToInt(rv[v].y * wq), Mathf.RoundToInt(rv[v].z * wq));
                if (!key.TryGetValue(q, out int i))
                {
                    // Group ids are dense and assigned in first-seen order, so they index the
                    // arrays sized nG.
                    i = key.Count;
                    key[q] = i;
                }
                g[v] = i;
            }
            int nG = key.Count;
            var place = new bool[nG];
            var hard = new bool[nG];
            for (int v = 0; v < nV; v++)
            {
                if (islSaved[v] >= 0)
                    place[g[v]] = true;
                if (vWhy[v] == 6)
                {
                    place[g[v]] = true;
                    hard[g[v]] = true;
                }
            }
            var edge = new System.Collections.Generic.HashSet<long>();
            var ne = new System.Collections.Generic.List<int>[nG];
            // Builds group adjacency from triangle edges, skipping edges collapsed by welding and
            // duplicates found through the packed key.
            for (int t = 0; t < rtri.Length / 3; t++)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = g[rtri[t * 3 + e]];
                    int c = g[rtri[t * 3 + (e + 1) % 3]];
                    if (a == c)
                        continue;
                    long k = a < c ? ((long)a << 32) | (uint)c : ((long)c << 32) | (uint)a;
                    if (!edge.Add(k))
                        continue;
                    if (ne[a] == null) 
                        ne[a] = new System.Collections.Generic.List<int>();
                    if (ne[c] == null)
                        ne[c] = new System.Collections.Generic.List<int>();
                    ne[a].Add(c);
                    ne[c].Add(a);
                }
            }
            int before = 0;
            int hardBefore = 0;
            for (int i = 0; i < nG; i++)
            {
                if (place[i]) before++;
                if (hard[i]) hardBefore++;
            }
            int flips = 0;
            // Each round is a synchronous majority vote over placeable neighbours: next starts as
            // a copy of hard, so every group reads the previous round. Five neighbours with three
            // hard make a group hard, two hard make it soft, and ties keep it. The loop stops
            // early once nothing changes.
            for (int r = 0; r < rounds; r++)
            {
                var next = (bool[])hard.Clone();
                int p = 0;
                for (int i = 0; i < nG; i++)
                {
                    if (!place[i] || ne[i] == null) continue;
                    int cnt = 0; int nh = 0;
                    foreach (int j in ne[i])
                        if (place[j]) { cnt++; if (hard[j]) nh++; }
                    if (cnt == 0) continue;
                    if (nh * 2 > cnt && !hard[i]) { next[i] = true; p++; }
                    else if (nh * 2 < cnt && hard[i]) { next[i] = false; p++; }
                }
                hard = next;
                flips += p;
                if (p == 0) break;
            }
            int fillEdge = 0;
            int ridgeKept = 0;
            // The island size cap is at least 3 groups; with minFrac 0.01 and 1000 placeable
            // groups it is 10.
            int minIsl = Mathf.Max(3, (int)(minFrac * before));
            var seen = new bool[nG];
            var st = new System.Collections.Generic.Stack<int>();
            var isl = new System.Collections.Generic.List<int>();
            // Pass 0 floods hard islands and pass 1 soft placeable ones, the latter seeing pass
            // 0's changes. A component smaller than the cap that borders the other state is
            // flipped, and in pass 1 only when it borders no unplaceable group.
            for (int pass = 0; pass < 2; pass++)
            {
                System.Array.Clear(seen, 0, nG);
                for (int s = 0; s < nG; s++)
                {
                    if (!place[s] || seen[s] || hard[s] != (pass == 0)) continue;
                    isl.Clear();
                    st.Push(s);
                    seen[s] = true;
                    bool touchesOther = false, touchesUnplaceable = false;
                    while (st.Count > 0)
                    {
                        int i = st.Pop();
                        isl.Add(i);
                        if (ne[i] == null) continue;
                        foreach (int j in ne[i])
                        {
                            if (!place[j]) { touchesUnplaceable = true; continue; }
                            if (hard[j] != hard[s]) { touchesOther = true; continue; }
                            if (seen[j]) continue;
                            seen[j] = true;
                            st.Push(j);
                        }
                    }
                    if (isl.Count >= minIsl || !touchesOther)
                        continue;
                    if (pass == 0) { foreach (int i in isl) hard[i] = false; fillEdge++; }
                    else if (!touchesUnplaceable) { foreach (int i in isl) hard[i] = true; ridgeKept++; }
                }
            }
            int nFd = 0, nAd = 0;
            // Writes the group result back to each placeable vertex and keeps nOk and nStand in
            // step. A hard group turns an ok vertex into vWhy 6, and a soft group restores a vWhy
            // 6 vertex with a saved island to islSaved.
            for (int v = 0; v < nV; v++)
            {
                int gi = g[v];
                if (islSaved[v] >= 0 || vWhy[v] == 6)
                {
                    if (hard[gi] && ok[v]) { ok[v] = false; islR[v] = -1; vWhy[v] = 6; nOk--; nStand++; nFd++; }
                    else if (!hard[gi] && vWhy[v] == 6 && islSaved[v] >= 0) { ok[v] = true; islR[v] = islSaved[v]; vWhy[v] = 0; nOk++; nStand--; nAd++; }
                }
            }
            return "hard smooth: welded " + nG + " placeable " + before + " hard before " + hardBefore + " flips " + flips + " hard islands to armour " +
                fillEdge + " paint holes to hard " + ridgeKept + " vertices to hard " + nFd + " to armour " + nAd + " (island cap " + minIsl + ")";
        }

        /// <summary>
        /// Lazily finds the Humanoid and the cached bones. It sets m_fistState to explain what it
        /// did and returns early when the feature is off or either hand holds an item.
        /// </summary>
        private void MirrorFists(FefRaceModelBody.RestState st)
        {
            if (!m_hum)
                m_hum = (m_player != null) ? (Humanoid)m_player : GetComponentInParent<Humanoid>();
            if (!RaceModel.MirrorFists || !m_hum)
            {
                m_fistState = "off";
                return;
            }
            if (m_hum.GetRightItem() != null || m_hum.GetLeftItem() != null)
            {
                m_fistState = "item";
                return;
            }
            // Index layout is the FistFingers position times 3 plus (suffix - 1), filled once from
            // st.Bones by name; bones not found stay null.
            if (m_fistL == null)
            {
                m_fistL = new Transform[15];
                m_fistR = new Transform[15];
                int i = 0;
                foreach (string name in FistFingers)
                    for (int k = 1; k <= 3; k++, i++)
                    {
                        m_fistL[i] = System.Array.Find(st.Bones, t => t != null && t.name == "LeftHand" + name + k);
                        m_fistR[i] = System.Array.Find(st.Bones, t => t != null && t.name == "RightHand" + name + k);
                    }
            }
            if (m_fistBind == null)
            {
                // Bind rotations are taken from the left side only, because the right side always
                // receives a mirrored left rotation.
                m_fistBind = new Quaternion[15];
                for (int i = 0; i < 15; i++)
                    m_fistBind[i] = BindLocal(m_fistL[i]);
            }
            if (m_hsL == null)
            {
                m_hsL = MakeSide(st, "Left", m_fistL);
                m_hsR = MakeSide(st, "Right", m_fistR);
            }
            // Relaxing needs both hands to have mesh axes and the bones Ready checks; otherwise
            // the fist blend below is used.
            bool relax = RaceModel.RelaxedHands && !RaceModel.WristAtBind && Ready(m_hsL) && Ready(m_hsR);
            if (relax)
            {
                RelaxFingers(m_hsL);
                RelaxFingers(m_hsR);
                m_fistState = "relaxed";
            }
            else
            {
                // fist = 0 snaps to bind and 1 keeps the animated rotation; 0.5 lands halfway
                // along the slerp.
                float fist = RaceModel.WristAtBind ? 0f : Mathf.Clamp01(RaceModel.FistClosure);
                for (int i = 0; i < 15; i++)
                {
                    // Both sides must exist. When the bind rotation is not Valid, the animated
                    // left rotation is mirrored unchanged.
                    if (!(m_fistL[i] != null) || !(m_fistR[i] != null))
                        continue;
                    Quaternion rot = m_fistL[i].localRotation;
                    if (Valid(m_fistBind[i]))
                    {
                        rot = Quaternion.Slerp(m_fistBind[i], rot, fist);
                        m_fistL[i].localRotation = rot;
                    }
                    m_fistR[i].localRotation = RaceModel.MirrorLocal(rot);
                }
                m_fistState = RaceModel.WristAtBind ? "bind" : RaceModel.RelaxedHands ? ("clip (no mesh axes: " + m_hsL.Info + ")") : "clip";
            }
            // Non-players whose prefab is listed mirror the left hand onto the right only while
            // idle: not attacking or blocking, speed below 0.2, and the animator enabled or
            // absent.
            if (m_player == null && m_hsL != null && m_hsL.Hand != null && m_hsR.Hand != null)
                if (MirrorIdleWrist.Contains(RaceModel.PrefabFor(m_race, m_model) ?? "") && !m_hum.InAttack() && !m_hum.IsBlocking() &&
                    m_hum.GetVelocity().sqrMagnitude < 0.04f && (m_hum.m_animator == null || m_hum.m_animator.enabled))
                    m_hsR.Hand.localRotation = RaceModel.MirrorLocal(m_hsL.Hand.localRotation);
            if (m_player == null)
                return;
            MirrorArmChain(st, relax);
        }

        /// <summary>
        /// m_armW moves 6 per second toward 1 when the player is idle and toward 0 otherwise, so a
        /// full fade takes about a sixth of a second. A disabled animator drops it to zero at once.
        /// </summary>
        private void MirrorArmChain(FefRaceModelBody.RestState st, bool relaxed)
        {
            bool want = RaceModel.MirrorArms && !m_player.InAttack() && !m_player.InEmote() && !m_player.IsBlocking() && !m_player.InDodge() && !m_player.IsStaggering() &&
                !m_player.IsSwimming() && m_player.GetVelocity().sqrMagnitude < 0.04f;
            if (m_player.m_animator != null && !m_player.m_animator.enabled)
            {
                m_armW = 0f;
                return;
            }
            m_armW = Mathf.MoveTowards(m_armW, want ? 1f : 0f, Time.deltaTime * 6f);
            if (m_armW <= 0f)
                return;
            if (m_armL == null)
            {
                // Four arm bones per side are found by name; entry 3 is the one reset to bind and
                // treated as the wrist below.
                m_armL = new Transform[4];
                m_armR = new Transform[4];
                for (int i = 0; i < 4; i++)
                {
                    int k = i;
                    m_armL[k] = System.Array.Find(st.Bones, t => t != null && t.name == "Left" + ArmChain[k]);
                    m_armR[k] = System.Array.Find(st.Bones, t => t != null && t.name == "Right" + ArmChain[k]);
                }
            }
            for (int i = 0; i < 4; i++)
            {
                if (m_armL[i] == null || m_armR[i] == null)
                    continue;
                Quaternion target = RaceModel.MirrorLocal(m_armL[i].localRotation);
                // Below full weight the right bone is slerped from its current rotation toward the
                // mirrored left one by the weight.
                m_armR[i].localRotation = m_armW >= 0.999f ? target : Quaternion.Slerp(m_armR[i].localRotation, target, m_armW);
            }
            if (RaceModel.WristAtBind)
                foreach (Transform t in new[] { m_armL[3], m_armR[3] })
                {
                    Quaternion bind = BindLocal(t);
                    if (t != null && Valid(bind))
                        t.localRotation = bind;
                }
            else if (relaxed)
            {
                RelaxWrist(m_hsL, m_armW);
                RelaxWrist(m_hsR, m_armW);
            }
        }

        /// <summary>
        /// Lines the palm axis up with the forearm axis, then bends the hand by Curl times
        /// RelaxedWrist about Lat, and blends from the animated rotation by w. It does nothing
        /// until a curl sign is known.
        /// </summary>
        private static void RelaxWrist(HandSide h, float w)
        {
            if (h.Curl == 0f)
                return;
            Quaternion full = h.Hand.localRotation;
            h.Hand.rotation = Quaternion.FromToRotation(PalmAxis(h), ForeAxis(h)) * h.Hand.rotation;
            h.Hand.rotation = Quaternion.AngleAxis(h.Curl * RaceModel.RelaxedWrist, Lat(h.F)) * h.Hand.rotation;
            if (w < 0.999f)
                h.Hand.localRotation = Quaternion.Slerp(full, h.Hand.localRotation, w);
        }


        /// <summary>
        /// The curl sign comes from the bend between the segments of entries 6 to 7 and 7 to 8, and
        /// is updated only past 8 degrees, so a flat pose keeps the previous sign; a bend of -20
        /// sets Curl to -1.
        /// </summary>
        private static void RelaxFingers(HandSide h)
        {
            Transform[] f = h.F;
            Vector3 lat = Lat(f);
            float sign = Flex(f[7].position - f[6].position, f[8].position - f[7].position, lat);
            if (Mathf.Abs(sign) > 8f)
                h.Curl = Mathf.Sign(sign);
            if (h.Curl == 0f)
                return;
            // Each group is walked from the palm outward. Rotating a bone moves its children, so
            // ax is re-read from Seg after each rotation and each joint is measured against its
            // posed parent.
            for (int k = 1; k < 5; k++)
            {
                Vector3 ax = PalmAxis(h);
                for (int j = 0; j < 3; j++)
                {
                    int i = k * 3 + j;
                    Transform t = f[i];
                    if (t == null || !h.SegOk[i])
                        break;
                    if (j == 0)
                    {
                        // sp is perpendicular to both the palm axis and the hinge axis, so
                        // rotating about it removes (1 - RelaxedSplayKeep) of the sideways spread.
                        Vector3 sp = Vector3.Cross(ax, lat).normalized;
                        Vector3 fa = ax - sp * Vector3.Dot(ax, sp);
                        Vector3 fb = Seg(h, i);
                        fb -= sp * Vector3.Dot(fb, sp);
                        if (sp != Vector3.zero && fb.sqrMagnitude > 1e-12f)
                            t.rotation = Quaternion.AngleAxis(-(1f - RaceModel.RelaxedSplayKeep) * Vector3.SignedAngle(fa, fb, sp), sp) * t.rotation;
                    }
                    float flex = Flex(ax, Seg(h, i), lat);
                    float d = h.Curl * RaceModel.RelaxedFinger[i] - flex;
                    t.rotation = Quaternion.AngleAxis(d, lat) * t.rotation;
                    ax = Seg(h, i);
                }
            }
            // Entries 1 and 2 are driven through RaceModel.RelaxedJoint from bind, with a
            // per-joint sign kept in h.Sign.
            for (int i = 1; i < 3; i++)
                if (f[i] != null && Valid(h.Bind[i]))
                    f[i].localRotation = RaceModel.RelaxedJoint(h.Bind[i], f[i].localRotation, RaceModel.RelaxedFinger[i], ref h.Sign[i]);
            // Entry 0 is reset to bind and, unless KeepThumb is set, swung toward the palm until
            // it sits RelaxedThumbSpread degrees away. At 60 degrees with a spread of 20, the
            // slerp factor is 1/3; the 0.5 margin skips tiny corrections.
            if (f[0] != null && h.SegOk[0])
            {
                if (Valid(h.Bind[0]))
                    f[0].localRotation = h.Bind[0];
                if (h.KeepThumb)
                    return;
                Vector3 back = Seg(h, 0);
                Vector3 palm = PalmAxis(h);
                float ang = Vector3.Angle(palm, back);
                if (ang > RaceModel.RelaxedThumbSpread + 0.5f)
                    f[0].rotation = Quaternion.FromToRotation(back, Vector3.Slerp(palm, back, RaceModel.RelaxedThumbSpread / ang)) * f[0].rotation;
            }
        }

        /// <summary>
        /// Builds a text report of each hand: elbow angle from bind, then for Ready hands the wrist
        /// angle and flex, the thumb-to-palm angle and each group's chained flex angles.
        /// </summary>
        public string HandPoseReport()
        {
            if (m_rest == null || m_rest.Bones == null)
                return "no rest state";
            var sb = new StringBuilder("state " + m_fistState + " armW " + m_armW.ToString("0.00") + "\n");
            foreach (HandSide h in new[] { m_hsL, m_hsR })
            {
                if (h == null || h.Hand == null)
                {
                    sb.Append("no hand yet\n");
                    continue;
                }
                sb.Append(h.Hand.name).Append(": elbow ").Append(Quaternion.Angle(BindLocal(h.Fore), h.Fore.localRotation).ToString("0"));
                if (!Ready(h))
                {
                    sb.Append(" (").Append(h.Info).Append(")\n");
                    continue;
                }
                Vector3 lat = Lat(h.F);
                // Multiplying by the curl sign makes relaxed curl read positive; an unknown sign
                // uses 1.
                float k = h.Curl != 0f ? h.Curl : 1f;
                sb.Append(" wrist ").Append(Vector3.Angle(ForeAxis(h), PalmAxis(h)).ToString("0")).Append(" (flex ").Append((k * Flex(ForeAxis(h), PalmAxis(h), lat)).ToString("0")).Append(")");
                sb.Append(" thumb-palm ").Append(h.SegOk[0] ? Vector3.Angle(PalmAxis(h), Seg(h, 0)).ToString("0") : "-");
                for (int d = 1; d < 5; d++)
                {
                    Vector3 ax = PalmAxis(h);
                    sb.Append(' ').Append(FistFingers[d]);
                    for (int j = 0; j < 3; j++)
                    {
                        int i = d * 3 + j;
                        if (!h.SegOk[i])
                            break;
                        sb.Append(j == 0 ? " " : "/").Append((k * Flex(ax, Seg(h, i), lat)).ToString("0"));
                        ax = Seg(h, i);
                    }
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
