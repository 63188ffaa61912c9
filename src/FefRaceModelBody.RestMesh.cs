/*
 * Rebinds a skinned mesh so its skeleton rests where a per-prefab rest table puts named bones,
 * alongside a tiling UV projection for triangles, a helmet extent log and a one-time check of a
 * readable mesh copy. RestMesh parses the target and calibration tables, solves new bone
 * positions, optionally applies hand alignment and forearm twist, and returns a new mesh while
 * recording results in the RestState kept in m_rest. TryRestDelta later reads per-bone deltas from
 * that shared state, and ReadableSourceFor uses its hips scale to pick a readable source mesh. The
 * self-check and the helmet log are each gated by a static flag or an instance-id set so they log
 * once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Map one triangle of the wearer's mesh onto the window's tile: project it on the plane
        // its normal faces, scale it to texels, wrap its centre into the tile and place its
        // corners around that point.
        internal static void PaintTileUv(MailWin w, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n, float cmPerUnit, float texelCm, Vector2[] uv)
        {
            // The centroid serves both as the point wrapped into the tile and as the origin for
            // the corner offsets, so a triangle stays in one piece even when its corners spill
            // past a tile edge.
            Vector3 c = (p0 + p1 + p2) / 3f;
            // Ties favour Y, then Z: a normal (0,1,0) projects on XZ, and (0.6,0,0.8) has az >= ax
            // so it projects on XY.
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            // Project on the two axes across the normal's largest component.
            Func<Vector3, Vector2> to2 = ay >= ax && ay >= az ? (Func<Vector3, Vector2>)(v => new Vector2(v.x, v.z))
                                      : az >= ax ? v => new Vector2(v.x, v.y) : v => new Vector2(v.z, v.y);
            // Converts mesh units to texels; with cmPerUnit 100 and texelCm 2 that is 50 texels
            // per unit, and the 0.05 floor keeps a zero or negative texel size from dividing by
            // zero.
            float scale = cmPerUnit / Mathf.Max(0.05f, texelCm);
            Vector2 along = to2(c) * scale; // in texels
            // Wrap the centre into the tile.
            float fx = along.x / w.Px, fy = along.y / w.Py;
            // Subtracting the floor keeps the fraction in [0,1) even for negatives: fx = -0.25
            // becomes -0.25 - (-1) = 0.75.
            fx -= Mathf.Floor(fx); fy -= Mathf.Floor(fy);
            Vector2 origin = new Vector2(w.X0 + fx * w.Px, w.Y0 + fy * w.Py);
            Vector3[] ps = { p0, p1, p2 };
            for (int i = 0; i < 3; i++)
            {
                // Each corner keeps its texel offset from the centroid, so the triangle's shape
                // and size are preserved around the wrapped origin.
                Vector2 o = (to2(ps[i]) - to2(c)) * scale;
                Vector2 p = origin + o;
                // The half-texel shift and the division by w.W and w.H turn texel coordinates into
                // normalised UVs; uv must hold at least three entries.
                uv[i] = new Vector2((p.x + 0.5f) / w.W, (p.y + 0.5f) / w.H);
            }
        }
        // Diagnostic for a worn helmet or hood: logs its extent around the Head joint against the
        // race body's head above the joint; one line per helmet renderer, once per wearer.
        private void HelmDiag(RestState st, SkinnedMeshRenderer r)
        {
            // m_helmDiag.Add runs last, so a renderer's instance id is recorded only once every
            // other check passes; a later call for the same renderer returns here.
            if (r == null || r.sharedMesh == null || !(r.name.Contains("Helmet") || r.name.Contains("Hood")) || !st.Worn.ContainsKey(r) || m_body == null || !m_helmDiag.Add(r.GetInstanceID()))
            {
                return;
            }
            bip bp;
            // The Head joint is looked up among the helmet renderer's own bones; without it there
            // is no reference point, so nothing is logged.
            bp.head = r.bones != null ? r.bones.FirstOrDefault(t => t != null && t.name == "Head") : null;
            if (bp.head == null)
            {
                return;
            }
            // The same bp is passed to both measurements, so the helmet span and the race body
            // span are taken relative to one Head joint and can be compared directly.
            Vector3 size = MeasureBakedSpan(r, false, out Vector3 lo, out Vector3 hi, out int n, ref bp);
            Vector3 psize = MeasureBakedSpan(m_body, true, out Vector3 plo, out Vector3 phi, out int pn, ref bp);
            Jotunn.Logger.LogInfo("RaceModel helmdiag " + (m_race ?? "?") + " " + r.name + " (" + r.sharedMesh.name + "): hips scale " + st.HipsScale.ToString("0.00") + "; world m rel Head joint: helmet size "
                + size.ToString("0.000") + " y " + lo.y.ToString("0.000") + ".." + hi.y.ToString("0.000") + " x " + lo.x.ToString("0.000") + ".." + hi.x.ToString("0.000")
                + " (" + n + " verts); race head above the joint size " + psize.ToString("0.000") + " y " + plo.y.ToString("0.000") + ".." + phi.y.ToString("0.000") + " x " + plo.x.ToString("0.000") + ".." + phi.x.ToString("0.000") + " (" + pn + " verts)");
        }
        // Once per session: copies the first readable skinned mesh on this body through
        // RaceModel.ReadableCopyOf and logs how its bone weights and vertices compare with the original.
        private void ReadbackSelfCheck()
        {
            if (s_readbackChecked)
            {
                return;
            }
            // The flag is set before any work, so a failed copy or an exception still prevents a
            // second attempt in this session.
            s_readbackChecked = true;
            try
            {
                foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Mesh m = r != null ? r.sharedMesh : null;
                    // Only meshes whose data can be read directly, that carry bind poses and have
                    // at least 100 vertices are compared.
                    if (m == null || !m.isReadable || m.bindposes.Length == 0 || m.vertexCount < 100)
                    {
                        continue;
                    }
                    Mesh c = RaceModel.ReadableCopyOf(m);
                    if (c == null)
                    {
                        Jotunn.Logger.LogInfo("RaceModel readbackcheck " + m.name + ": copy failed: " + RaceModel.LastReadable);
                        continue;
                    }
                    BoneWeight[] i = m.boneWeights, g = c.boneWeights;
                    int wDiff = 0, idDiff = 0, vDiff = 0, maxI = 0, maxG = 0, multi = 0;
                    // Counts vertices the original lists with more than one bone, as a sign of
                    // whether multi-bone weighting is present.
                    Unity.Collections.NativeArray<byte> bpv = m.GetBonesPerVertex();
                    for (int j = 0; j < i.Length; j++)
                    {
                        if (bpv.Length > j && bpv[j] > 1)
                        {
                            multi++;
                        }
                        maxI = Mathf.Max(maxI, i[j].boneIndex0);
                        maxG = Mathf.Max(maxG, g[j].boneIndex0);
                        // A second-slot index difference only counts when that slot has weight,
                        // since an unused slot's index has no effect.
                        if (i[j].boneIndex0 != g[j].boneIndex0 || (i[j].boneIndex1 != g[j].boneIndex1 && i[j].weight1 > 0f))
                        {
                            idDiff++;
                        }
                        // Weight differences up to 0.01 are treated as equal.
                        if (Mathf.Abs(i[j].weight0 - g[j].weight0) > 0.01f)
                        {
                            wDiff++;
                        }
                    }
                    Vector3[] v = m.vertices, vc = c.vertices;
                    for (int j = 0; j < v.Length; j++)
                    {
                        // The threshold on squared distance is 1e-8, i.e. positions within 1e-4
                        // units count as matching.
                        if ((v[j] - vc[j]).sqrMagnitude > 0.00000001f)
                        {
                            vDiff++;
                        }
                    }
                    // The sample is taken at the middle vertex of each weight array.
                    Jotunn.Logger.LogInfo("RaceModel readbackcheck " + r.name + " (" + m.name + "): verts " + m.vertexCount + "/" + c.vertexCount + ", bindposes " + m.bindposes.Length + "/" + c.bindposes.Length
                        + ", cpu bones/vertex layout (multi-bone verts " + multi + "), boneWeights " + i.Length + "/" + g.Length + ", index0 mismatches " + idDiff + ", weight0 mismatches " + wDiff + ", vertex mismatches " + vDiff + ", max index0 cpu " + maxI + " gpu " + maxG
                        + ", sample cpu (" + i[i.Length / 2].boneIndex0 + "," + i[i.Length / 2].weight0.ToString("0.00") + ")(" + i[i.Length / 2].boneIndex1 + "," + i[i.Length / 2].weight1.ToString("0.00")
                        + ") gpu (" + g[g.Length / 2].boneIndex0 + "," + g[g.Length / 2].weight0.ToString("0.00") + ")(" + g[g.Length / 2].boneIndex1 + "," + g[g.Length / 2].weight1.ToString("0.00") + ")");
                    // Only the first qualifying mesh is checked.
                    return;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the check never interrupts the caller.
                Jotunn.Logger.LogInfo("RaceModel readbackcheck failed: " + e.Message);
            }
        }
        
        /// <summary>
        /// Returns the source mesh that RaceModel.ReadableSource chooses for this state's hips
        /// scale; with no state the given mesh comes back unchanged.
        /// </summary>
        private Mesh ReadableSourceFor(RestState st, Mesh mesh, string who)
        {
            FitCtx();
            // Outside the carry band of hips scales, run the read-back self-check (once per session).
            if (mesh != null && !mesh.isReadable && st != null && (!(st.HipsScale >= RaceModel.ReadableCarryBelowHips) || !(st.HipsScale <= RaceModel.ReadableCarryAboveHips)))
            {
                // The negated comparisons are also true when HipsScale is NaN, so an undefined
                // scale triggers the check too.
                ReadbackSelfCheck();
            }
            return st != null ? RaceModel.ReadableSource(st.HipsScale, mesh, who) : mesh;
        }
        public bool TryRestDelta(string boneName, out Vector3 d)
        {
            d = Vector3.zero;
            // False with d zero when no rebind has run or the bone is absent; deltas exist for
            // every non-null bone, including those that only followed their parent.
            return m_rest != null && m_rest.Delta.Count > 0 && m_rest.Delta.TryGetValue(boneName, out d);
        }

        // Rest-pose rebind (RaceModel.RestPose): bones named in the prefab's tripo rest table are
        // moved to its positions, the others follow their parent. Returns a FRESH mesh instance
        // with the new bind poses; the caller assigns it (the live game mesh is never modified).
        private Mesh RestMesh(Mesh mesh, Transform[] bones, string prefab, string race)
        {
            string[] rest;
            // Returns null when the rest pose is off, when a non-empty race list excludes this
            // race, or when the prefab has no table; an empty list allows every race.
            if (!RaceModel.RestPose || (RaceModel.RestRaces.Count > 0 && !RaceModel.RestRaces.Contains(race)) || (rest = RaceModel.RestFor(prefab)) == null)
            {
                return null;
            }
            Dictionary<string, Vector3> G = RaceModel.ParseRest(rest[0]);
            Dictionary<string, Vector3> C = RaceModel.ParseRest(rest[1]);
            // Rest tables are in cm; bind space takes (0.01x, -0.01z, 0.01y).
            Func<Vector3, Vector3> toBind = v => new Vector3(0.01f * v.x, -0.01f * v.z, 0.01f * v.y);
            // Example: a table entry (10, 20, 30) cm becomes (0.1, -0.3, 0.2) in bind space.
            Dictionary<string, Vector3> tripo = G.ToDictionary(kv => kv.Key, kv => toBind(kv.Value));
            Dictionary<string, Vector3> vanilla = C.ToDictionary(kv => kv.Key, kv => toBind(kv.Value));
            Matrix4x4[] bp = mesh.bindposes;
            // Only the first n bones are solved; bind poses beyond n keep their original values
            // below.
            int n = Math.Min(bones.Length, bp.Length);
            RestState st = new RestState { Bones = bones, Parent = new int[n], NewLocal = new Vector3[n], Mapped = new bool[n], Written = new Vector3[n] };
            // Maps each transform to its slot so parents can be found in the array; a parent
            // outside it gives -1 and the bone is treated as a root.
            Dictionary<Transform, int> index = new Dictionary<Transform, int>();
            for (int i = 0; i < n; i++)
            {
                if (bones[i] != null)
                {
                    index[bones[i]] = i;
                }
            }
            Matrix4x4[] iv = new Matrix4x4[n];
            Vector3[] P = new Vector3[n], NP = new Vector3[n];
            bool[] done = new bool[n];
            for (int i = 0; i < n; i++)
            {
                iv[i] = bp[i].inverse;
                // The translation column of the inverse bind pose is the bone's position in mesh
                // bind space, the game rest position P.
                P[i] = iv[i].GetColumn(3);
                st.Parent[i] = bones[i] != null && bones[i].parent != null && index.TryGetValue(bones[i].parent, out int p) ? p : -1;
            }
            // Calibration worst case (vanilla rest table vs live game skeleton).
            float worst = 0; string worstName = ""; int unmapped = 0;
            // Measures how far the calibration table sits from the game's own rest positions; the
            // largest gap and its bone feed the summary line.
            for (int i = 0; i < n; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                if (vanilla.TryGetValue(bones[i].name, out Vector3 cc))
                {
                    Vector3 dv = cc - P[i];
                    float dvm = dv.magnitude;
                    if (dvm > worst) { worst = dvm; worstName = bones[i].name; }
                }
                else
                {
                    unmapped++;
                }
            }
            // Solve bone by bone (memoised recursion): bones the tripo table names go where it
            // says, the rest move along with their parent.
            Func<int, Vector3> solve = null;
            // done is set before recursing, so each bone is solved once and a repeated index
            // returns the stored value instead of looping.
            solve = i =>
            {
                if (done[i])
                {
                    return NP[i];
                }
                done[i] = true;
                if (tripo.TryGetValue(bones[i].name, out Vector3 goal))
                {
                    NP[i] = goal;
                    st.Mapped[i] = true;
                }
                else
                {
                    // An unnamed bone keeps its offset to its parent: parent P (0,1,0) solved to
                    // (0,1.1,0) and child P (0,1.2,0) gives (0,1.3,0); an unnamed root stays at P.
                    NP[i] = st.Parent[i] >= 0
                        ? P[i] + (solve(st.Parent[i]) - P[st.Parent[i]])
                        : P[i];
                }
                return NP[i];
            };
            for (int i = 0; i < n; i++)
            {
                if (bones[i] != null)
                {
                    solve(i);
                }
            }
            // Hand twist (RaceModel.RestHandFix): RestHandAlign may set per-bone rotations around
            // their pivots and the forearm twists applied to the mesh below.
            Vector3[] solved = (Vector3[])NP.Clone(), pivot = (Vector3[])NP.Clone();
            Quaternion[] Q = new Quaternion[n];
            Matrix4x4[] moved = new Matrix4x4[n];
            for (int i = 0; i < n; i++)
            {
                Q[i] = Quaternion.identity;
            }
            List<RestTwist> deform = new List<RestTwist>();
            if (RaceModel.RestHandFix > 0)
            {
                // RestHandAlign may change NP, Q and pivot and add twists to deform, so everything
                // below uses its results.
                RestHandAlign(bones, st.Mapped, P, solved, NP, Q, n, deform, pivot);
            }
            // New bind pose per bone from the solved positions, with the bone's rotation around
            // its pivot where one was set.
            Matrix4x4[] bind = new Matrix4x4[bp.Length];
            for (int i = 0; i < bp.Length; i++)
            {
                // Null bones and bind poses past n pass through unchanged.
                if (i >= n || bones[i] == null)
                {
                    bind[i] = bp[i];
                    continue;
                }
                Matrix4x4 mm = iv[i];
                // Keeps the original inverse bind's rotation and scale and replaces only its
                // translation with the solved position, then inverts back to a bind pose.
                mm.SetColumn(3, new Vector4(NP[i].x, NP[i].y, NP[i].z, 1f));
                moved[i] = mm.inverse;
                // Read right to left, a vertex is moved by -pivot, rotated by Q, moved to NP, then
                // mapped by the moved bind, so the rotation happens about the pivot.
                bind[i] = Q[i] == Quaternion.identity ? moved[i] : moved[i] * Matrix4x4.Translate(NP[i]) * Matrix4x4.Rotate(Q[i]) * Matrix4x4.Translate(-pivot[i]);
                if (bones[i].name == "Hips")
                {
                    st.Hips = i;
                }
            }
            for (int i = 0; i < n; i++)
            {
                // Parent-local position of each mapped bone in the moved pose.
                if (bones[i] != null && st.Parent[i] >= 0 && st.Mapped[i])
                {
                    // Position of the mapped bone in its parent's moved bind frame, i.e. the
                    // parent-local offset the new rest pose implies.
                    st.NewLocal[i] = moved[st.Parent[i]].MultiplyPoint3x4(NP[i]);
                }
            }
            // Diagnostics for a few bones: parent scale and rotation, and the original bind pose
            // against the live local position.
            foreach (string nm in new[] { "LeftLeg", "LeftArm", "Spine1", "LeftHand" })
            {
                // Logged only for listed bones found in the array whose parent is in the array
                // too.
                int i = Array.FindIndex(bones, b => b != null && b.name == nm);
                if (i >= 0 && st.Parent[i] >= 0)
                {
                    int pp = st.Parent[i];
                    Jotunn.Logger.LogInfo("RaceModel rest diag " + nm + ": parent " + bones[pp].name + " lossyScale " + bones[pp].lossyScale.ToString("F3")
                        + " m_inst lossy " + transform.lossyScale.ToString("F3")
                        + "; bind[p]*P_i " + bp[pp].MultiplyPoint3x4(P[i]).ToString("F4")
                        + " live local " + bones[i].localPosition.ToString("F4")
                        + " bind[p] euler " + bp[pp].rotation.eulerAngles.ToString("F0")
                        + " bind[p] scale " + bp[pp].lossyScale.ToString("F3")
                        + " parent world euler " + bones[pp].rotation.eulerAngles.ToString("F0")
                        + " m_inst euler " + m_inst.transform.rotation.eulerAngles.ToString("F0"));
                }
            }
            foreach (string nm in new[] { "Hips", "LeftFoot", "LeftHand", "Head", "RightHand", "LeftUpLeg" })
            {
                int i = Array.FindIndex(bones, b => b != null && b.name == nm);
                if (i >= 0)
                {
                    vanilla.TryGetValue(nm, out Vector3 v);
                    tripo.TryGetValue(nm, out Vector3 tv);
                    // A dash marks a bone missing from that table.
                    Jotunn.Logger.LogInfo("RaceModel rest calib " + nm + ": game rest " + P[i].ToString("F3") + " table vanilla " + (vanilla.ContainsKey(nm) ? v.ToString("F3") : "-") + " table tripo " + (tripo.ContainsKey(nm) ? tv.ToString("F3") : "-"));
                }
            }
            // Per-clip lift from the rest table's third field, if any, and the per-bone rest
            // positions and deltas.
            float lift = 0f;
            if (rest.Length > 2)
            {
                // Invariant culture keeps '.' as the decimal point; a failed parse leaves lift at
                // 0.
                float.TryParse(rest[2], NumberStyles.Float, CultureInfo.InvariantCulture, out lift);
            }
            st.Lift = lift;
            for (int i = 0; i < n; i++)
            {
                if (bones[i] != null)
                {
                    // Keyed by bone name, so a repeated name keeps the last bone's values.
                    st.Delta[bones[i].name] = NP[i] - P[i];
                    st.RestPos[bones[i].name] = P[i];
                }
            }
            // Toe bone for the summary line; hips offset and scale from the raw tables.
            int toe = Array.FindIndex(bones, b => b != null && b.name == "LeftToeBase");
            if (st.Hips >= 0)
            {
                // Offset and scale use the raw cm tables, and indexing requires both tables to
                // list Hips; a calibration height of 0.1 or less gives scale 1, while 80 over 100
                // gives 0.8.
                st.HipsOffset = G["Hips"] - C["Hips"];
                st.HipsScale = C["Hips"].y > 0.1f ? G["Hips"].y / C["Hips"].y : 1f;
            }
            // The copy receives the new bind poses; the source mesh is left as it was.
            Mesh subst = UnityEngine.Object.Instantiate(mesh);
            subst.name = mesh.name + "_rest";
            subst.bindposes = bind;
            if (deform.Count > 0)
            {
                try
                {
                    // Each twist rotates a vertex about Origin by a share of Twist that grows
                    // along Axis over Len and is scaled by the vertex's weight to the twist's
                    // bones: halfway along with full weight gives half the twist.
                    Vector3[] V = subst.vertices, N = subst.normals;
                    BoneWeight[] W = subst.boneWeights;
                    bool hasN = N != null && N.Length == V.Length;
                    int vtouched = 0;
                    foreach (RestTwist d in deform)
                    {
                        // Twists apply in sequence, so a vertex weighted to bones of two twists is
                        // rotated twice, and vtouched counts it once per twist.
                        for (int v = 0; v < V.Length && v < W.Length; v++)
                        {
                            BoneWeight w = W[v];
                            float a = 0f;
                            if (d.Bones.Contains(w.boneIndex0)) a += w.weight0;
                            if (d.Bones.Contains(w.boneIndex1)) a += w.weight1;
                            if (d.Bones.Contains(w.boneIndex2)) a += w.weight2;
                            if (d.Bones.Contains(w.boneIndex3)) a += w.weight3;
                            if (a <= 0.001f)
                            {
                                continue; // not weighted to these bones
                            }
                            // Vertices behind Origin get no rotation and those beyond Len get the
                            // full amount before weighting.
                            float t = Mathf.Clamp01(Vector3.Dot(V[v] - d.Origin, d.Axis) / d.Len) * Mathf.Clamp01(a);
                            Quaternion rot = Quaternion.Slerp(Quaternion.identity, d.Twist, t);
                            V[v] = d.Origin + rot * (V[v] - d.Origin);
                            if (hasN)
                            {
                                N[v] = rot * N[v];
                            }
                            vtouched++;
                        }
                    }
                    subst.vertices = V;
                    if (hasN)
                    {
                        subst.normals = N;
                    }
                    subst.RecalculateBounds();
                    Jotunn.Logger.LogInfo("RaceModel hand rest fix: forearm roll spread over " + vtouched + " vertices of " + subst.name);
                }
                catch (Exception e)
                {
                    // On failure the mesh is still returned with its new bind poses, though its
                    // vertices and normals may not have been assigned.
                    Jotunn.Logger.LogWarning("RaceModel hand rest fix: forearm roll not applied to " + subst.name + ": " + e.Message);
                }
            }
            st.Meshes.Add(subst);
            if (m_rest == null)
            {
                // The first rebind's state becomes the body's state that TryRestDelta and
                // ReadableSourceFor read.
                m_rest = st;
            }
            else
            {
                // A second whole-avatar slot: one state per body, both meshes kept.
                m_rest.Meshes.Add(subst);
                // From here the summary counts mapped bones and reads hips values from the first
                // state, while n, worst and positions come from this call.
                st = m_rest;
            }
            // Summary line, kept as RaceModel.LastRest.
            RaceModel.LastRest = "RaceModel rest: " + prefab + " " + st.Mapped.Count(b => b) + " bones moved of " + n + "; calibration worst " + (1e4f * worst).ToString("0.00") + " cm at " + worstName + " (" + unmapped + " game bones not in the table); hips offset " + st.HipsOffset.ToString("F3") + " scale " + st.HipsScale.ToString("0.000") + (toe >= 0 ? "; toe rest y " + P[toe].y.ToString("0.000") + " -> " + NP[toe].y.ToString("0.000") : "");
            Jotunn.Logger.LogInfo(RaceModel.LastRest);
            // The caller must assign the returned mesh; it is also kept in the state's Meshes
            // list.
            return subst;
        }
    }
}
