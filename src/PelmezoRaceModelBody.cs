/*
 * Drives several avatar body effects on one component. Each frame it sways three-bone chains with
 * two sine waves, first resetting each bone to its stored rest rotation. It shifts shared mesh
 * vertices by a per-vertex pull array, using the static RaceModel.PullApplied and PullOwners maps
 * keyed by mesh. A mesh is therefore offset only once however many components hold it, and it is
 * restored only when the last holder releases it. It also solves a relaxed torso envelope, grows
 * painted triangle regions, marks paint-covered vertices, and locates a tiled window in chest art
 * to build a recoloured copy. Window results and recoloured textures are cached in s_mailWin and
 * s_mailFix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Destroys each chain's first transform object at once, skipping entries Unity already
        /// reports as destroyed. It then empties both the chain map and the rest-rotation map, so
        /// ApplyMedusaSnakes finds nothing to animate until chains are registered again.
        /// </summary>
        private void DropMedusaSnakes()
        {
            foreach (KeyValuePair<int, UnityEngine.Transform[]> kv in m_msOwn)
            {
                if (kv.Value != null && kv.Value[0] != null && kv.Value[0].gameObject != null)
                {
                    UnityEngine.Object.DestroyImmediate(kv.Value[0].gameObject);
                }
            }
            m_msOwn.Clear();
            m_msRest.Clear();
        }

        /// <summary>
        /// Each bone is reset to its rest local rotation every frame before new offsets are
        /// applied. Without the reset, the rotations added at the end of each frame would pile up
        /// and the chain would drift.
        /// </summary>
        private void ApplyMedusaSnakes()
        {
            if (m_msOwn.Count == 0)
            {
                return;
            }
            float t = UnityEngine.Time.time;
            foreach (KeyValuePair<int, UnityEngine.Transform[]> kv in m_msOwn)
            {
                UnityEngine.Transform[] bones = kv.Value;
                // A chain with any destroyed bone is skipped whole, including the reset to rest.
                if (bones[0] == null || bones[1] == null || bones[2] == null)
                {
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    // Every bone in a live chain must have an entry in m_msRest, because the
                    // indexer throws on a missing key.
                    bones[k].localRotation = m_msRest[bones[k]];
                }
                // When disabled, chains are left at their rest pose rather than frozen mid-sway.
                if (!MsEnabled)
                {
                    continue;
                }
                int i = kv.Key;
                // phi is the fractional part of key × 0.6180339, which spreads neighbouring keys
                // apart. Key 1 gives 0.618, key 2 gives 0.236 and key 3 gives 0.854. Lerp then
                // maps phi to a rate between MsHzMin and MsHzMax.
                float phi = UnityEngine.Mathf.Repeat(i * 0.6180339f, 1f);
                // Same scheme with a second multiplier and offset, giving each chain its own start
                // phase. Key 0 gives 0.31 and key 1 gives about 0.065.
                float phase = UnityEngine.Mathf.Repeat(i * 0.7548777f + 0.31f, 1f);
                float hz = UnityEngine.Mathf.Lerp(MsHzMin, MsHzMax, phi);
                // w and w2 count cycles. The second wave runs at 0.83 of the rate and is offset by
                // phi, so the two sway planes drift in and out of step instead of tracing a fixed
                // loop.
                float w = t * hz + phase;
                float w2 = t * hz * 0.83f + phi;
                float theta1 = w * 2f * UnityEngine.Mathf.PI;
                float theta2 = w2 * 2f * UnityEngine.Mathf.PI;
                for (int k = 0; k < 3; k++)
                {
                    UnityEngine.Transform b = bones[k];
                    // For the first two bones the axis points to the next bone. The tip has no
                    // next bone, so it reuses the direction from the middle bone to itself.
                    UnityEngine.Vector3 axis = k < 2
                        ? bones[k + 1].position - b.position
                        : b.position - bones[1].position;
                    // Coincident bones give no usable direction, so that bone is left at rest.
                    if (axis.sqrMagnitude < 1e-10f)
                    {
                        continue;
                    }
                    axis = axis.normalized;
                    // u is a sway direction perpendicular to the chain. If the axis is nearly
                    // vertical, its cross product with up vanishes, so right is used instead.
                    UnityEngine.Vector3 u = UnityEngine.Vector3.Cross(axis, UnityEngine.Vector3.up);
                    if (u.sqrMagnitude < 1e-6f)
                    {
                        u = UnityEngine.Vector3.Cross(axis, UnityEngine.Vector3.right);
                    }
                    u = u.normalized;
                    // v completes a right-angled frame with axis and u, giving the second sway
                    // plane.
                    UnityEngine.Vector3 v = UnityEngine.Vector3.Cross(axis, u);
                    // Each bone lags the previous one by MsLagRad, so the wave travels from root
                    // to tip. The second wave has 0.7 of the amplitude.
                    float a = MsAmpDeg * UnityEngine.Mathf.Sin(theta1 - k * MsLagRad);
                    float c = MsAmpDeg * 0.7f * UnityEngine.Mathf.Sin(theta2 - k * MsLagRad);
                    // Only the tip bone of the chain keyed 0 writes MsLastDeg, so it holds that
                    // bone's latest primary sway angle.
                    if (k == 2 && i == 0)
                    {
                        MsLastDeg = a;
                    }
                    // Pre-multiplying the world rotation turns the bone about the world-space axes
                    // u and v, on top of the rest pose set above.
                    b.rotation = UnityEngine.Quaternion.AngleAxis(a, u) * UnityEngine.Quaternion.AngleAxis(c, v) * b.rotation;
                }
            }
        }

        // --- Paint pull bookkeeping ---
        internal static bool PullHold(UnityEngine.Mesh mesh, UnityEngine.Vector3[] pull,
            object owner, out UnityEngine.Vector3[] delta)
        {
            // Moves mesh vertices to match pull relative to the pull already recorded for this
            // mesh. Only the difference is added, so a shared mesh is never shifted twice. For
            // example, a recorded offset of (0,0.01,0) and a new one of (0,0.03,0) add (0,0.02,0).
            // On success it records pull and registers owner.
            delta = null;
            RaceModel.PullApplied.TryGetValue(mesh, out UnityEngine.Vector3[] prev);
            // A recorded pull with a different length cannot match these vertices, so it is
            // treated as nothing applied.
            if (prev != null && prev.Length != pull.Length)
            {
                prev = null;   // mesh swapped under the record
            }
            UnityEngine.Vector3[] cur = mesh.vertices;
            // If the vertex count differs, it returns false with delta null and leaves the record
            // and owners untouched.
            if (cur.Length != pull.Length)
            {
                return false;
            }
            delta = new UnityEngine.Vector3[cur.Length];
            for (int i = 0; i < cur.Length; i++)
            {
                delta[i] = pull[i] - (prev != null ? prev[i] : UnityEngine.Vector3.zero);
                cur[i] += delta[i];
            }
            // Unity's Mesh.vertices returns a copy, so the edited array must be assigned back to
            // take effect.
            mesh.vertices = cur;
            RaceModel.PullApplied[mesh] = pull;
            // The owner set is created on first use. Being a set, it counts the same owner once
            // even if it holds twice.
            if (!RaceModel.PullOwners.TryGetValue(mesh, out System.Collections.Generic.HashSet<object> who))
            {
                RaceModel.PullOwners[mesh] = who = new System.Collections.Generic.HashSet<object>();
            }
            who.Add(owner);
            return true;
        }

        /// <summary>
        /// Drops owner and undoes the recorded pull only when no owner remains. A mesh with no
        /// owner set at all goes straight to the undo. It returns true only when vertices were
        /// restored, and then d is the pull that was subtracted.
        /// </summary>
        internal static bool PullRelease(UnityEngine.Mesh mesh, object owner, out UnityEngine.Vector3[] d)
        {
            d = null;
            if (RaceModel.PullOwners.TryGetValue(mesh, out System.Collections.Generic.HashSet<object> who))
            {
                who.Remove(owner);
                if (who.Count > 0)
                {
                    return false;   // another displayed avatar still pulls the shared mesh
                }
                RaceModel.PullOwners.Remove(mesh);
            }
            // The record is removed before the length check, so a stale record is discarded even
            // when nothing is restored. In that case d is non-null but the result is false.
            if (!RaceModel.PullApplied.TryGetValue(mesh, out d))
            {
                return false;
            }
            RaceModel.PullApplied.Remove(mesh);
            UnityEngine.Vector3[] rv = mesh.vertices;
            if (rv.Length != d.Length)
            {
                return false;   // mesh swapped; record is stale, keep the bytes
            }
            for (int i = 0; i < rv.Length; i++)
            {
                rv[i] -= d[i];
            }
            mesh.vertices = rv;
            return true;
        }

        /// <summary>
        /// Returns a new array of positions offset by pull, without touching any mesh. With no pull
        /// or a length mismatch, it returns rv itself rather than a copy.
        /// </summary>
        internal static UnityEngine.Vector3[] PullAt(UnityEngine.Vector3[] rv, UnityEngine.Vector3[] pull)
        {
            if (pull == null || pull.Length != rv.Length)
            {
                return rv;
            }
            UnityEngine.Vector3[] r = new UnityEngine.Vector3[rv.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = rv[i] + pull[i];
            }
            return r;
        }

        /// <summary>
        /// Releases this component's previous pull first, so only one pull per component is ever
        /// held, then applies the new one. rvUntouched serves only as a length check against pull.
        /// </summary>
        private void PullApply(UnityEngine.SkinnedMeshRenderer race, UnityEngine.Vector3[] pull,
            UnityEngine.Vector3[] rvUntouched)
        {
            PullDrop();
            if (pull == null || race == null || race.sharedMesh == null || m_sqApplied)
            {
                return;   // no pull, or the sock test is using the mesh now
            }
            UnityEngine.Mesh mesh = race.sharedMesh;
            if (pull.Length != rvUntouched.Length)
            {
                return;
            }
            // pull relative to whatever is already applied on the mesh,
            // so a shared mesh is never shifted twice
            if (!PullHold(mesh, pull, this, out UnityEngine.Vector3[] delta))
            {
                return;
            }
            // Carries the same shift into m_sqOrig when that array mirrors this mesh, keeping it
            // in step with the moved vertices.
            PullShiftSq(mesh, delta, +1f);
            // Remembered so PullDrop can release exactly this mesh later.
            m_pullMesh = mesh;
            // n counts vertices with a non-zero pull, for the log line.
            int n = 0;
            float mg = 0f;
            for (int i = 0; i < pull.Length; i++)
            {
                float len = pull[i].magnitude;
                if (len > 0f) { n++; if (len > mg) { mg = len; } }
            }
            Jotunn.Logger.LogInfo("RaceModel paint pull applied: " + n
                + " body vertices pulled under the envelope on " + mesh.name);
        }

        /// <summary>
        /// The field is cleared before releasing, so a second call finds nothing and returns at
        /// once.
        /// </summary>
        private void PullDrop()
        {
            UnityEngine.Mesh mesh = m_pullMesh;
            m_pullMesh = null;
            if (mesh == null)
            {
                return;
            }
            if (!PullRelease(mesh, this, out UnityEngine.Vector3[] d))
            {
                return;   // another displayed avatar still pulls the shared mesh
            }
            // Subtracts from m_sqOrig the same pull PullRelease took off the mesh, reversing the
            // earlier +1 shift.
            PullShiftSq(mesh, d, -1f);
            Jotunn.Logger.LogInfo("RaceModel paint pull removed: body restored on " + mesh.name);
        }

        /// <summary>
        /// Adds sign × d to m_sqOrig only when m_sqMesh is this mesh and the lengths match;
        /// otherwise it does nothing.
        /// </summary>
        private void PullShiftSq(UnityEngine.Mesh mesh, UnityEngine.Vector3[] d, float sign)
        {
            if (m_sqMesh == mesh && m_sqOrig != null && m_sqOrig.Length == d.Length)
            {
                for (int i = 0; i < d.Length; i++)
                {
                    m_sqOrig[i] += d[i] * sign;
                }
            }
        }

        // Envelope region: the spine chain and both shoulders, plus the
        // hips when RaceModel.PaintHips is on.
        internal static bool PaintEnvRegion(string bone)
        {
            // The prefix test admits any bone whose name begins with Spine, such as Spine1 or
            // Spine2. && binds tighter than ||, so Hips counts only when PaintHips is on.
            return bone != null && (bone.StartsWith("Spine") || bone == "LeftShoulder" || bone == "RightShoulder"
                || RaceModel.PaintHips && bone == "Hips");
        }

        // --- the envelope solve ---
        // Everything in unit-local units. A vertex belongs to the region
        // when its heaviest bone passes PaintEnvRegion; vertices sharing
        // a position are welded into one, so the relaxation never tears
        // the mesh at UV seams. Region vertices relax toward the average
        // of their neighbours for the given number of passes; the result
        // is kept no deeper than the sink depth below the (pulled) body,
        // and normals are rebuilt from the resulting geometry.
        internal static void PaintEnvelope(
            UnityEngine.Vector3[] rv, UnityEngine.Vector3[] ln, int[] rtri,
            UnityEngine.BoneWeight[] rbw, UnityEngine.Transform[] rbones,
            int passes, float unit,
            out UnityEngine.Vector3[] pos, out UnityEngine.Vector3[] nrm, out UnityEngine.Vector3[] pull)
        {
            // rv and ln are the mesh's positions and normals, and rtri holds three vertex indices
            // per triangle. All three outputs have one entry per vertex.
            int n = rv.Length;
            bool[] inRegion = new bool[n];
            // Finds each vertex's heaviest bone. On a tie the earlier slot wins.
            for (int i = 0; i < n; i++)
            {
                UnityEngine.BoneWeight w = rbw[i];
                int vb = w.boneIndex0;
                float vw = w.weight0;
                if (w.weight1 > vw) { vw = w.weight1; vb = w.boneIndex1; }
                if (w.weight2 > vw) { vw = w.weight2; vb = w.boneIndex2; }
                if (w.weight3 > vw) { vb = w.boneIndex3; }
                // A bone index outside rbones, or a null bone, leaves the vertex outside the
                // region.
                inRegion[i] = vb >= 0 && vb < rbones.Length && rbones[vb] != null
                    && PaintEnvRegion(rbones[vb].name);
            }

            // weld positions at 200 um
            float g = 1f / UnityEngine.Mathf.Max(1e-7f, 0.0002f / unit);
            var cell = new System.Collections.Generic.Dictionary<UnityEngine.Vector3Int, int>();
            int[] rep = new int[n];
            for (int i = 0; i < n; i++)
            {
                var key = new UnityEngine.Vector3Int(
                    UnityEngine.Mathf.RoundToInt(rv[i].x * g),
                    UnityEngine.Mathf.RoundToInt(rv[i].y * g),
                    UnityEngine.Mathf.RoundToInt(rv[i].z * g));
                // The first vertex seen in a cell becomes the representative for all later ones.
                if (!cell.TryGetValue(key, out int e))
                {
                    cell[key] = i;
                    e = i;
                }
                rep[i] = e;
                if (inRegion[i])
                {
                    inRegion[e] = true;   // a welded region twin puts the representative in the region
                }
            }
            // adjacency over rep vertices
            var adj = new System.Collections.Generic.HashSet<int>[n];
            // Neighbour sets exist only for representatives. Every edge below is mapped through
            // rep, so only those sets are touched.
            for (int i = 0; i < n; i++)
            {
                if (rep[i] == i)
                {
                    adj[i] = new System.Collections.Generic.HashSet<int>();
                }
            }
            // Any trailing indices that don't make a whole triangle are ignored.
            for (int t = 0; t + 2 < rtri.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = rep[rtri[t + k]];
                    int c = rep[rtri[t + (k + 1) % 3]];
                    // Edges collapsed by welding join a vertex to itself and are dropped.
                    if (a != c)
                    {
                        adj[a].Add(c);
                        adj[c].Add(a);
                    }
                }
            }
            var p = new UnityEngine.Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Welded twins start from their representative's position, so the seam moves as
                // one point.
                p[i] = rv[rep[i]];
            }
            // laplacian relaxation - free vertices stay put (exact)
            for (int s = 0; s < passes; s++)
            {
                // Each pass writes a fresh buffer from the previous pass's positions, so the
                // result doesn't depend on vertex order.
                var o = new UnityEngine.Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    if (rep[i] != i)
                    {
                        continue;
                    }
                    // Free vertices and isolated ones are copied unchanged.
                    if (!inRegion[i] || adj[i].Count == 0)
                    {
                        o[i] = p[i];
                        continue;
                    }
                    UnityEngine.Vector3 m = UnityEngine.Vector3.zero;
                    foreach (int q in adj[i])
                    {
                        m += p[q];
                    }
                    // Moves halfway to the neighbour mean. A point at (0,0,0) with neighbours
                    // (1,0,0) and (0,1,0) has mean (0.5,0.5,0) and lands at (0.25,0.25,0).
                    o[i] = 0.5f * p[i] + 0.5f * m / adj[i].Count;
                }
                // Twins copy their representative's new position, keeping the weld for the next
                // pass.
                for (int i = 0; i < n; i++)
                {
                    if (rep[i] != i)
                    {
                        o[i] = o[rep[i]];
                    }
                }
                p = o;
            }
            // keep is PaintEnvSink divided by 100, then by unit. For example, 2 with unit 0.01
            // gives 2 local units.
            float keep = RaceModel.PaintEnvSink / 100f / UnityEngine.Mathf.Max(1e-6f, unit);
            pull = null;
            if (RaceModel.PaintPull)
            {
                // The paint pull: each region vertex lying outside the
                // relaxed envelope along its normal is moved inward by
                // that excess plus the gap, feathered by its ring
                // distance from the region border over the given rings.
                int[] d = new int[n];
                // This breadth-first search starts from every free representative at once. d ends
                // as the number of edge rings to the nearest free vertex. Region vertices with no
                // path to one keep int.MaxValue.
                var bfs = new System.Collections.Generic.Queue<int>();
                for (int i = 0; i < n; i++)
                {
                    if (rep[i] != i)
                    {
                        continue;
                    }
                    if (!inRegion[i])
                    {
                        d[i] = 0;
                        bfs.Enqueue(i);
                    }
                    else
                    {
                        d[i] = int.MaxValue;
                    }
                }
                while (bfs.Count > 0)
                {
                    int c = bfs.Dequeue();
                    foreach (int q in adj[c])
                    {
                        if (d[q] == int.MaxValue)
                        {
                            d[q] = d[c] + 1;
                            bfs.Enqueue(q);
                        }
                    }
                }
                float gap = RaceModel.PaintPullGapCm / 100f / UnityEngine.Mathf.Max(1e-6f, unit);
                // At least one ring, so the divide below is never by zero.
                int rings = UnityEngine.Mathf.Max(1, RaceModel.PaintPullRings);
                pull = new UnityEngine.Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    int r = rep[i];
                    if (!inRegion[r])
                    {
                        continue;
                    }
                    // The feather grows linearly with ring distance. With 3 rings, ring 1 gives
                    // 0.33, ring 2 gives 0.67, and ring 3 or beyond gives 1. Unreachable vertices
                    // take the full pull.
                    float f = UnityEngine.Mathf.Clamp01(
                        (d[r] == int.MaxValue ? rings : d[r]) / (float)rings);
                    // ex is how far the original vertex sits outside its relaxed point, measured
                    // along its own normal. Only positive excess pulls inward. For example, ex
                    // 0.2, gap 0.1 and f 0.5 move it 0.15 inward. Twins can differ here because
                    // each uses its own normal.
                    float ex = UnityEngine.Vector3.Dot(rv[i] - p[i], ln[i]);
                    if (ex > 0f)
                    {
                        pull[i] = -ln[i] * (ex + gap) * f;
                    }
                }
            }
            // pos = displayed vertex positions: free vertices stay where
            // they are; region vertices take the relaxed point, lifted so
            // it lies no deeper than the sink depth below the pulled body.
            pos = new UnityEngine.Vector3[n];
            for (int i = 0; i < n; i++)
            {
                if (!inRegion[rep[i]])
                {
                    pos[i] = rv[i];
                    continue;
                }
                UnityEngine.Vector3 rp = pull != null ? rv[i] + pull[i] : rv[i];
                UnityEngine.Vector3 t = p[i];
                // dist is signed along the normal, negative below the pulled position. With keep
                // 0.5 and dist −0.8, t moves out by 0.3 and ends exactly 0.5 below.
                float dist = UnityEngine.Vector3.Dot(t - rp, ln[i]);
                if (dist < -keep)
                {
                    t -= ln[i] * (dist + keep);   // no deeper than keep below the pulled position
                }
                pos[i] = t;
            }
            // vertex normals from the pos geometry: area-weighted face
            // sums gathered on the welded vertices
            var acc = new UnityEngine.Vector3[n];
            // A face cross product has length twice the face's area, so larger faces weigh more.
            // Sums go to representatives, so seams share one normal.
            for (int t = 0; t + 2 < rtri.Length; t += 3)
            {
                UnityEngine.Vector3 f = UnityEngine.Vector3.Cross(
                    pos[rtri[t + 1]] - pos[rtri[t]], pos[rtri[t + 2]] - pos[rtri[t]]);
                for (int k = 0; k < 3; k++)
                {
                    acc[rep[rtri[t + k]]] += f;
                }
            }
            nrm = new UnityEngine.Vector3[n];
            for (int i = 0; i < n; i++)
            {
                if (!inRegion[rep[i]])
                {
                    nrm[i] = ln[i];
                    continue;
                }
                UnityEngine.Vector3 a = acc[rep[i]];
                // A degenerate sum keeps the input normal.
                nrm[i] = a.sqrMagnitude > 1e-20f ? a.normalized : ln[i];
            }
        }

        /// <summary>
        /// Triangles in state 1 with tWhy 0 and all three corners eligible become candidates. Each
        /// ring, a candidate sharing an edge (through nbT) with a triangle in state 2 or more is
        /// set to 3, marked constant, copies that neighbour's fill and is tagged. Grown triangles
        /// then seed the next ring. Growth stops after the set number of rings or when a ring finds
        /// nothing.
        /// </summary>
        private static void PaintGrow(
            int nRT, byte[] tState, byte[] tWhy, bool[] tConst, UnityEngine.Vector2[] tFill,
            string[] tStr, int[] nbT, int[] rtri,
            UnityEngine.BoneWeight[] rbw, UnityEngine.Transform[] rbones, bool hasChest,
            UnityEngine.Vector3[] rv, UnityEngine.Matrix4x4[] rbp,
            System.Collections.Generic.Dictionary<string, int> rIdx)
        {
            RaceModel.LastPaintGrown = 0;
            int rings = RaceModel.ShellPaintGrow;
            // a vertex is eligible when its first bone passes
            // RaceModel.PaintGrowBone, or when it sits on an upper arm at
            // or above that arm's bind position along the hips-to-neck axis
            Vector3 up;
            // These locals are captured by Eligible. They are assigned just before it is first
            // called.
            Vector3? shL;
            Vector3? shR;
            // Returns the named bone's bind position in mesh space, the origin mapped through the
            // inverse bind pose. It returns null when the name, map or index is missing.
            Vector3? ShoulderTipR34(string p)
            {
                int bi;
                if (rIdx == null || rbp == null || !rIdx.TryGetValue(p, out bi) || bi >= rbp.Length)
                {
                    return null;
                }
                return rbp[bi].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            bool Eligible(int v)
            {
                // Only the first bone slot is tested, not the heaviest weight.
                int b = v < rbw.Length ? rbw[v].boneIndex0 : -1;
                Transform t = b >= 0 && b < rbones.Length ? rbones[b] : null;
                if (t == null)
                {
                    return false;
                }
                if (RaceModel.PaintGrowBone(t.name))
                {
                    return true;
                }
                // up is zero when the hips or neck is missing, which turns off the arm rule.
                if (up == Vector3.zero || rv == null || v >= rv.Length)
                {
                    return false;
                }
                // A non-negative dot product means the vertex is level with or above that arm's
                // bind position along the hips-to-neck axis.
                return (t.name == "LeftArm" && shL.HasValue && Vector3.Dot(rv[v] - shL.Value, up) >= 0f)
                    || (t.name == "RightArm" && shR.HasValue && Vector3.Dot(rv[v] - shR.Value, up) >= 0f);
            }

            // LastPaintGrown is already 0 here, so an early exit reports only the reason.
            if (rings <= 0 || !hasChest || rbw == null || rbones == null)
            {
                RaceModel.LastPaintGrow = rings <= 0 ? "off" : "no chest texture";
                return;
            }
            // the up reference runs from the hips to the neck bind positions
            Vector3? hips = ShoulderTipR34("Hips");
            Vector3? neck = ShoulderTipR34("Neck");
            shL = ShoulderTipR34("LeftArm");
            shR = ShoulderTipR34("RightArm");
            up = hips.HasValue && neck.HasValue ? (neck.Value - hips.Value).normalized : Vector3.zero;
            var grow = new bool[nRT];
            for (int t = 0; t < nRT; t++)
            {
                if (tState[t] != 1 || tWhy[t] != 0)
                {
                    continue;
                }
                // A candidate needs all three corners eligible.
                grow[t] = Eligible(rtri[t * 3]) && Eligible(rtri[t * 3 + 1]) && Eligible(rtri[t * 3 + 2]);
            }
            int grown = 0;
            int rg = 0;
            for (; rg < rings; rg++)
            {
                var hit = new List<int>();
                for (int t = 0; t < nRT; t++)
                {
                    if (!grow[t] || tState[t] != 1)
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        // nbT holds the neighbour across each of the three edges, with a negative
                        // value meaning none.
                        int nb = nbT[t * 3 + k];
                        if (nb >= 0 && tState[nb] >= 2)
                        {
                            hit.Add(t);
                            hit.Add(nb);
                            // One donor per triangle: the first matching edge supplies the fill.
                            break;
                        }
                    }
                }
                if (hit.Count == 0)
                {
                    break;
                }
                // Changes are applied only after the whole scan. A triangle grown this ring
                // therefore cannot seed another in the same ring, so each pass grows exactly one
                // ring.
                for (int k = 0; k < hit.Count; k += 2)
                {
                    int t = hit[k];
                    tState[t] = 3;
                    tConst[t] = true;
                    tFill[t] = tFill[hit[k + 1]];
                    tStr[t] += " [r34 paint grown]";
                    grown++;
                }
            }
            RaceModel.LastPaintGrown = grown;
            // rg is the number of rings tried. With max 3 and growth in the first two only, the
            // loop breaks at rg 2 and reports 2 rings.
            RaceModel.LastPaintGrow = grown + " upper-torso triangles grown in " + rg
                + " ring(s) (max " + rings + ")";
            Jotunn.Logger.LogInfo("RaceModel paint grow: " + RaceModel.LastPaintGrow);
        }

        /// <summary>
        /// A vertex counts as paint-covered only when every triangle using it is painted. A vertex
        /// in four triangles with three painted is not covered. Vertices no triangle uses never
        /// count. The hidden total is only reported; this method changes no triangles.
        /// </summary>
        private void PaintHideBuild(int[] rtri, bool[] painted, int vertexCount)
        {
            var sum = new int[vertexCount];
            var paintHit = new int[vertexCount];
            for (int t = 0; t < painted.Length; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int vv = rtri[t * 3 + k];
                    if (vv >= 0 && vv < vertexCount)
                    {
                        sum[vv]++;
                        if (painted[t])
                        {
                            paintHit[vv]++;
                        }
                    }
                }
            }
            var pv = new bool[vertexCount];
            int nPv = 0;
            for (int i = 0; i < vertexCount; i++)
            {
                // sum > 0 excludes vertices no triangle uses.
                if (sum[i] > 0 && paintHit[i] == sum[i])
                {
                    pv[i] = true;
                    nPv++;
                }
            }
            int hidden = 0;
            for (int t = 0; t < painted.Length; t++)
            {
                if (pv[rtri[t * 3]] && pv[rtri[t * 3 + 1]] && pv[rtri[t * 3 + 2]])
                {
                    hidden++;
                }
            }
            m_paintHidV = pv;
            // The marker string in m_hideSig changes whenever the covered set is rebuilt or
            // dropped.
            m_hideSig = "#paintbuild";
            RaceModel.LastPaintHide = "paint hide: " + nPv + " paint-covered body vertices, "
                + hidden + " of " + painted.Length + " body triangles hidden under the paint";
            Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastPaintHide);
        }

        /// <summary>
        /// Clears the covered set and puts back each submesh's triangles from m_tris0, up to the
        /// smaller of the two counts. The false argument skips recalculating bounds.
        /// </summary>
        private void PaintHideDrop()
        {
            if (m_paintHidV == null)
            {
                return;
            }
            m_paintHidV = null;
            m_hideSig = "#paintdrop";
            if (m_hideMesh != null && m_tris0 != null)
            {
                for (int sm = 0; sm < m_tris0.Length && sm < m_hideMesh.subMeshCount; sm++)
                {
                    m_hideMesh.SetTriangles(m_tris0[sm], sm, false);
                }
            }
        }

        // --- Medusa window mail fix ---------------------------------------
        // Finds the chest art's mail window: the largest square of pixels
        // whose whole 9x9 neighbourhood is opaque (alpha above 200), read
        // back through a CPU blit. For a square of at least 8 px the
        // luminance repeat period is searched along each axis and the
        // tile is the largest whole number of periods that fits the
        // square. Results are cached per texture.
        internal static MailWin FindMailWindow(UnityEngine.Texture tex)
        {
            // The cache is keyed by instance ID. A failed or empty result is stored too, so that
            // texture is not searched again.
            if (tex == null)
            {
                return default(MailWin);
            }
            MailWin memo;
            if (s_mailWin.TryGetValue(tex.GetInstanceID(), out memo))
            {
                return memo;
            }
            MailWin found = default(MailWin);
            try
            {
                int W = tex.width, H = tex.height;
                // The texture is read through a temporary render target, so it need not be
                // CPU-readable. Linear read-write avoids a colour conversion on the way.
                UnityEngine.RenderTexture rt = UnityEngine.RenderTexture.GetTemporary(
                    W, H, 0, UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.Linear);
                UnityEngine.Graphics.Blit(tex, rt);
                // The previously active render target is restored after the read, leaving render
                // state unchanged for the caller.
                UnityEngine.RenderTexture prev = UnityEngine.RenderTexture.active;
                UnityEngine.RenderTexture.active = rt;
                var rb = new UnityEngine.Texture2D(W, H, UnityEngine.TextureFormat.RGBA32, false, true);
                rb.ReadPixels(new UnityEngine.Rect(0, 0, W, H), 0, 0);
                rb.Apply();
                UnityEngine.RenderTexture.active = prev;
                UnityEngine.RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Color32[] px = rb.GetPixels32();
                UnityEngine.Object.Destroy(rb);

                var brightAll = new bool[W * H];
                for (int i = 0; i < brightAll.Length; i++)
                {
                    UnityEngine.Color32 c = px[i];
                    brightAll[i] = c.a > 200;
                }
                var good = new bool[W * H];
                // The outer 4 px are never good, so the 9x9 test never reads outside the image.
                for (int y = 4; y < H - 4; y++)
                {
                    for (int x = 4; x < W - 4; x++)
                    {
                        bool ok = true;
                        for (int dy = -4; dy <= 4 && ok; dy++)
                        {
                            for (int dx = -4; dx <= 4; dx++)
                            {
                                if (!brightAll[(y + dy) * W + x + dx])
                                {
                                    ok = false;
                                    break;
                                }
                            }
                        }
                        good[y * W + x] = ok;
                    }
                }
                // dist holds the side of the largest good square whose bottom-right corner is at
                // this pixel: one plus the smallest of the left, upper and upper-left values.
                // Values 2, 2 and 1 give 2. The first good square of the maximum size found is
                // kept.
                var dist = new int[W * H];
                int bestSide = 0, bestX = 0, bestY = 0;
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        if (!good[y * W + x])
                        {
                            continue;
                        }
                        int d = 1;
                        // Pixels in the first row or column can only start a square of side 1.
                        if (x > 0 && y > 0)
                        {
                            d = 1 + UnityEngine.Mathf.Min(dist[y * W + x - 1],
                                UnityEngine.Mathf.Min(dist[(y - 1) * W + x], dist[(y - 1) * W + x - 1]));
                        }
                        dist[y * W + x] = d;
                        if (d > bestSide)
                        {
                            bestSide = d;
                            bestX = x;
                            bestY = y;
                        }
                    }
                }
                found.W = W;
                found.H = H;
                found.S = bestSide;
                // Converts the bottom-right corner to the top-left. bestX 20 with side 10 gives X0
                // 11.
                found.X0 = bestX - bestSide + 1;
                found.Y0 = bestY - bestSide + 1;
                if (bestSide >= 8)
                {
                    Func<int, int, float> lum = (x, y) =>
                    {
                        UnityEngine.Color32 c = px[y * W + x];
                        return 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
                    };
                    int bestPer = bestSide, bestPew = bestSide;
                    float bestNs = float.MaxValue, bestEw = float.MaxValue;
                    // For each shift p from 3 to half the side, ns is the mean luminance
                    // difference to the pixel p to the right, and ew to the pixel p below.
                    for (int p = 3; p <= bestSide / 2; p++)
                    {
                        float ns = 0f, ew = 0f;
                        int cnt = 0;
                        for (int yy = 0; yy < bestSide; yy++)
                        {
                            for (int xx = 0; xx < bestSide - p; xx++)
                            {
                                ns += UnityEngine.Mathf.Abs(lum(found.X0 + xx, found.Y0 + yy)
                                    - lum(found.X0 + xx + p, found.Y0 + yy));
                                cnt++;
                            }
                        }
                        ns /= UnityEngine.Mathf.Max(1, cnt);
                        cnt = 0;
                        for (int yy = 0; yy < bestSide - p; yy++)
                        {
                            for (int xx = 0; xx < bestSide; xx++)
                            {
                                ew += UnityEngine.Mathf.Abs(lum(found.X0 + xx, found.Y0 + yy)
                                    - lum(found.X0 + xx, found.Y0 + yy + p));
                                cnt++;
                            }
                        }
                        ew /= UnityEngine.Mathf.Max(1, cnt);
                        // A new period must beat the best so far by more than 10%, so a multiple
                        // of the true period with a slightly smaller difference doesn't replace
                        // it. A best of 10 needs below 9.
                        if (ns < bestNs * 0.9f)
                        {
                            bestNs = ns;
                            bestPer = p;
                        }
                        if (ew < bestEw * 0.9f)
                        {
                            bestEw = ew;
                            bestPew = p;
                        }
                    }
                    // tile = the largest whole number of periods inside the square
                    found.Px = UnityEngine.Mathf.Max(2, bestSide / bestPer * bestPer);
                    found.Py = UnityEngine.Mathf.Max(2, bestSide / bestPew * bestPew);
                    found.Ok = true;
                    RaceModel.LastTile = "mail window " + found.S + " px at (" + found.X0 + "," + found.Y0
                        + ") of " + W + "x" + H + ", period " + bestPer + "x" + bestPew
                        + " (diff " + bestNs.ToString("0.0") + "/" + bestEw.ToString("0.0")
                        + "), tile " + found.Px + "x" + found.Py;
                }
                else
                {
                    RaceModel.LastTile = "no mail window (largest clean square " + bestSide + " px)";
                }
            }
            catch (System.Exception e)
            {
                RaceModel.LastTile = "mail window failed: " + e.Message;
                found = default(MailWin);
            }
            s_mailWin[tex.GetInstanceID()] = found;
            return found;
        }

        // The mail fix's replacement texture for one source: an RGBA32
        // copy of the chest art whose opaque dark texels (no channel
        // reaching RaceModel.PaintMailDark) are recoloured to the mean
        // colour of the window's lit texels, scaled by
        // RaceModel.PaintMailDarken. The threshold test reads a linear
        // blit; for an sRGB source the colours come from an sRGB blit and
        // the copy is typed sRGB as well. Results are cached per source
        // and settings.
        internal static UnityEngine.Texture2D MailFixTex(UnityEngine.Texture src, MailWin w)
        {
            // The cache key includes both settings, so changing either builds a new texture. A
            // cached texture Unity has since destroyed compares as null and is rebuilt.
            if (src == null || !w.Ok)
            {
                return null;
            }
            string key = src.GetInstanceID() + "|" + RaceModel.PaintMailDark + "|" + RaceModel.PaintMailDarken;
            UnityEngine.Texture2D hit;
            if (s_mailFix.TryGetValue(key, out hit) && hit != null)
            {
                return hit;
            }
            try
            {
                bool sr = false;
                // If the format can't be queried, the source is treated as linear.
                try
                {
                    sr = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(
                        src.graphicsFormat);
                }
                catch (System.Exception)
                {
                }
                int W = src.width, H = src.height;
                System.Func<bool, UnityEngine.Color32[]> blit = toSrgb =>
                {
                    var rt = UnityEngine.RenderTexture.GetTemporary(W, H, 0,
                        UnityEngine.RenderTextureFormat.ARGB32,
                        toSrgb ? UnityEngine.RenderTextureReadWrite.sRGB : UnityEngine.RenderTextureReadWrite.Linear);
                    UnityEngine.Graphics.Blit(src, rt);
                    UnityEngine.RenderTexture prev = UnityEngine.RenderTexture.active;
                    UnityEngine.RenderTexture.active = rt;
                    var rb = new UnityEngine.Texture2D(W, H, UnityEngine.TextureFormat.RGBA32, false,
                        !toSrgb);
                    rb.ReadPixels(new UnityEngine.Rect(0, 0, W, H), 0, 0);
                    rb.Apply();
                    UnityEngine.RenderTexture.active = prev;
                    UnityEngine.RenderTexture.ReleaseTemporary(rt);
                    UnityEngine.Color32[] px = rb.GetPixels32();
                    UnityEngine.Object.Destroy(rb);
                    return px;
                };
                // Thresholds are always tested on the linear read. Colours come from the sRGB read
                // when the source is sRGB. Otherwise both names share one array, and each texel is
                // tested before it is overwritten, so sharing doesn't change the result.
                UnityEngine.Color32[] pxs = blit(false);
                UnityEngine.Color32[] pxt = sr ? blit(true) : pxs;
                int thr = RaceModel.PaintMailDark;

                float sr2 = 0f, sg = 0f, sb = 0f;
                int n = 0;
                for (int y = w.Y0; y < w.Y0 + w.S; y++)
                {
                    for (int x = w.X0; x < w.X0 + w.S; x++)
                    {
                        int i = y * W + x;
                        UnityEngine.Color32 rd = pxs[i];
                        // Only opaque texels whose brightest channel reaches the threshold feed
                        // the mean colour.
                        if (rd.a > 200 && UnityEngine.Mathf.Max(rd.r, UnityEngine.Mathf.Max(rd.g, rd.b)) >= thr)
                        {
                            sr2 += pxt[i].r;
                            sg += pxt[i].g;
                            sb += pxt[i].b;
                            n++;
                        }
                    }
                }
                if (n == 0)
                {
                    return null;
                }
                // The mean is scaled by PaintMailDarken. For example, means 180,160,120 with 0.5
                // give 90,80,60. Alpha is forced to 255.
                UnityEngine.Color32 mean = new UnityEngine.Color32(
                    (byte)(sr2 / n * RaceModel.PaintMailDarken), (byte)(sg / n * RaceModel.PaintMailDarken),
                    (byte)(sb / n * RaceModel.PaintMailDarken), 255);
                int fixedN = 0;
                // Replacement covers the whole texture, not just the window, and uses a lower
                // opacity cut of 120.
                for (int i = 0; i < pxt.Length; i++)
                {
                    UnityEngine.Color32 rd = pxs[i];
                    if (rd.a > 120 && UnityEngine.Mathf.Max(rd.r, UnityEngine.Mathf.Max(rd.g, rd.b)) < thr)
                    {
                        pxt[i] = mean;
                        fixedN++;
                    }
                }
                // The copy is built with mipmaps and regenerates them on Apply. Its linear flag
                // follows the source, so colours are sampled the same way.
                var tex = new UnityEngine.Texture2D(W, H, UnityEngine.TextureFormat.RGBA32, true,
                    !sr);
                tex.name = src.name + "_mailfix";
                tex.wrapMode = src.wrapMode;
                tex.filterMode = src.filterMode;
                tex.SetPixels32(pxt);
                tex.Apply(true);
                s_mailFix[key] = tex;
                Jotunn.Logger.LogInfo("RaceModel mail fix (" + (sr ? "sRGB" : "linear") + " source): "
                    + fixedN + " dark texels replaced by the mean mail colour "
                    + mean.r + "," + mean.g + "," + mean.b + " (window mean of " + n + " lit texels)");
                return tex;
            }
            catch (System.Exception e)
            {
                // Failures are not cached, so the next call tries again.
                Jotunn.Logger.LogWarning("RaceModel mail fix failed: " + e.Message);
                return null;
            }
        }
    }
}
