using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>The race body's saved original triangles, all submeshes in one array; null
        /// while no originals are saved for this mesh.</summary>
        internal int[] SavedAllTris(Mesh mesh)
        {
            // Returns null unless the saved originals still fit this mesh, using the same test
            // HideSync applies to keep them across a mesh change.
            if (mesh == null || m_tris0 == null || m_hideMesh == null
                || m_hideMesh.vertexCount != mesh.vertexCount || m_tris0.Length != mesh.subMeshCount)
            {
                return null;
            }

            int total = 0;
            foreach (int[] sub in m_tris0)
            {
                total += sub.Length;
            }
            // Submeshes are laid end to end in index order. Sizes 30 and 12 give 42 entries, with
            // the second starting at 30.
            int[] tri = new int[total];
            int pos = 0;
            foreach (int[] sub in m_tris0)
            {
                Array.Copy(sub, 0, tri, pos, sub.Length);
                pos += sub.Length;
            }
            return tri;
        }
        /// <summary>
        /// Packs three cell indices into 21 bits each. A negative index keeps its low 21 bits, so
        /// (-1, 0, 0) gives 0x1FFFFF &lt;&lt; 42. Cells 2,097,152 apart share a key, about 42 km at
        /// a 2 cm gate.
        /// </summary>
        private static long HKey(int x, int y, int z) { return ((long)x & 0x1FFFFF) << 42 | ((long)y & 0x1FFFFF) << 21 | ((long)z & 0x1FFFFF); }
        public SkinnedMeshRenderer RaceBodyRenderer()
        {
            // The race model's body mesh is the largest skinned renderer in its hierarchy that is
            // not one of our own custom-skinned worn pieces and not a wing piece. An empty probe
            // object reports a null sharedMesh and is skipped.
            // Picks the LARGEST body triangle set, not the first match: a small chest-emblem
            // shell can sort before the real torso mesh, and using it as the refit base left
            // every shell with too few indices.
            if (m_inst == null)
            {
                return null;
            }
            SkinnedMeshRenderer best = null;
            foreach (SkinnedMeshRenderer skin in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh != null
                    && skin.name != "FEF_Skin" && skin.name != "FEF_Lining" // our own custom-skinned worn pieces
                    && !RaceModel.IsWingPiece(skin.name)) // the race's wings, our fairy wings take over
                {
                    // Size is compared by vertex count; on a tie, the renderer found first stays.
                    if (best == null || skin.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                    {
                        best = skin;
                    }
                }
            }
            return best;
        }
        /// <summary>Gear hiding: for a worn gear piece, mark the race body's vertices that sit under
        /// the piece's surface (m_hideBy), so HideSync can cut their triangles out of the SKINNED
        /// body mesh and the worn piece is the only thing showing instead of two overlapping
        /// bodies.</summary>
        private void BuildHide(SkinnedMeshRenderer piece)
        {
            if (!RaceModel.GearHide || piece == null)
            {
                return;
            }
            // The fairy wings, the fairy tail and the pieces under the fairy body never hide the
            // race body.
            if (piece.name == "Fairy_Wings" || piece.name == "Fairy_Tail"
                || (piece.transform.parent != null && piece.transform.parent.name == "FEF_FairyBody"))
            {
                m_hideBy.Remove(piece);
                return;
            }
            SkinnedMeshRenderer body = RaceBodyRenderer();
            if (body == null || body.sharedMesh == null || !body.sharedMesh.isReadable)
            {
                return;
            }

            Mesh bodyMesh = body.sharedMesh;
            BoneWeight[] bodyWeights = bodyMesh.boneWeights;
            Transform[] bodyBones = body.bones;
            // Body weights are indexed by baked vertex number in the loop below, so they must
            // match the vertex count one to one.
            if (bodyWeights.Length != bodyMesh.vertexCount)
            {
                return; // bone weights unavailable to test membership; this piece simply gets no hiding this pass.
            }
            // Baked copies are scratch meshes. Each is destroyed as soon as its vertices are
            // copied, so a call leaves no mesh behind on any path.
            Mesh bodyBaked = new Mesh();
            if (!SafeBake(body, bodyBaked, true, "hide body"))
            {
                UnityEngine.Object.Destroy(bodyBaked);
                return;
            }
            List<Vector3> bodyWorld = new List<Vector3>(); bodyBaked.GetVertices(bodyWorld);
            List<Vector3> bodyNorm = new List<Vector3>(); bodyBaked.GetNormals(bodyNorm);
            UnityEngine.Object.Destroy(bodyBaked);

            Mesh pieceBaked = new Mesh();
            if (!SafeBake(piece, pieceBaked, true, "hide piece"))
            {
                UnityEngine.Object.Destroy(pieceBaked);
                return;
            }
            List<Vector3> pieceWorld = new List<Vector3>(); pieceBaked.GetVertices(pieceWorld);
            int[] pieceTris = pieceBaked.triangles;
            UnityEngine.Object.Destroy(pieceBaked);

            bool shellPiece = piece.name == "FEF_Shell";
            // Converts centimetres to metres; a shell uses its own ShellHideNearCm when that is
            // positive. Example: GearHideCm 3 gives a gate of 0.03 m and gate2 of 0.0009 m².
            float gate = (shellPiece && RaceModel.ShellHideNearCm > 0f ? RaceModel.ShellHideNearCm : RaceModel.GearHideCm) / 100f;
            float gate2 = gate * gate;
            Dictionary<long, List<Vector3>> grid = new Dictionary<long, List<Vector3>>();
            int samples = 0;
            // Surface-sampled grid with cells the size of the distance gate.
            Func<Vector3, int[]> cellOf = delegate (Vector3 p) { return new[] { Mathf.FloorToInt(p.x / gate), Mathf.FloorToInt(p.y / gate), Mathf.FloorToInt(p.z / gate) }; };
            Action<Vector3> addSample = delegate (Vector3 p)
            {
                int[] c = cellOf(p);
                long key = HKey(c[0], c[1], c[2]);
                List<Vector3> bucket;
                if (!grid.TryGetValue(key, out bucket))
                {
                    grid[key] = bucket = new List<Vector3>();
                }
                bucket.Add(p);
                samples++;
            };
            Transform bodyT = piece.transform;
            // The sample cap is checked once per triangle, so the last triangle may add up to 66
            // more samples (10 steps give 11·12/2 points).
            for (int t = 0; t + 2 < pieceTris.Length && samples < 600000; t += 3)
            {
                // BakeMesh output is relative to the renderer's transform, so piece samples reach
                // world space through the piece's own transform. Body vertices below go through
                // the body's transform.
                Vector3 a = bodyT.TransformPoint(pieceWorld[pieceTris[t]]);
                Vector3 b = bodyT.TransformPoint(pieceWorld[pieceTris[t + 1]]);
                Vector3 c2 = bodyT.TransformPoint(pieceWorld[pieceTris[t + 2]]);
                float longest = Mathf.Max((b - a).magnitude, Mathf.Max((c2 - b).magnitude, (a - c2).magnitude));
                // Subdivides so that samples sit about 1.5 cm apart, clamped to 1..10 steps.
                // Example: a 4 cm longest edge gives 3 steps and 10 samples. Beyond 15 cm the
                // spacing widens.
                int steps = Mathf.Clamp(Mathf.CeilToInt(longest / 0.015f), 1, 10);
                for (int i = 0; i <= steps; i++)
                {
                    // The condition i + j <= steps keeps each sample inside the triangle, corners
                    // included.
                    for (int j = 0; i + j <= steps; j++)
                    {
                        addSample(a + (b - a) * ((float)i / steps) + (c2 - a) * ((float)j / steps));
                    }
                }
            }
            // Boot evidence: enough of the piece's used vertices follow a foot or toe bone of
            // the piece's own rig.
            bool boot = false;
            int bootVerts = 0;
            Mesh pieceMesh = piece.sharedMesh;
            BoneWeight[] weights = (pieceMesh != null && pieceMesh.isReadable) ? pieceMesh.boneWeights : null;
            Transform[] pieceBones = piece.bones;
            // Weights are indexed by baked vertex number, so they must match the vertex count one
            // to one. A piece without readable, matching weights never counts as a boot.
            if (weights != null && weights.Length == pieceWorld.Count)
            {
                bool[] touched = new bool[pieceWorld.Count];
                // Only vertices used by a triangle count, so unused vertices on foot bones do not
                // make a boot. Out-of-range indices are skipped.
                foreach (int tri in pieceTris)
                {
                    if (tri >= 0 && tri < touched.Length)
                    {
                        touched[tri] = true;
                    }
                }
                for (int v = 0; v < weights.Length; v++)
                {
                    // A vertex counts when its first slot holds at least half its weight on a bone
                    // whose name contains Foot or Toe. Forty such vertices make a boot.
                    if (touched[v] && weights[v].weight0 >= 0.5f)
                    {
                        Transform bone = weights[v].boneIndex0 < pieceBones.Length ? pieceBones[weights[v].boneIndex0] : null;
                        if (bone != null && (bone.name.Contains("Foot") || bone.name.Contains("Toe")))
                        {
                            bootVerts++;
                        }
                    }
                }
            }
            boot = bootVerts >= 40;
            bool shell = piece.name == "FEF_Shell";
            bool[] hide = new bool[bodyWorld.Count];
            int hidden = 0, bootHidden = 0, shellHidden = 0, shellAttempted = 0;
            for (int i = 0; i < bodyWorld.Count; i++)
            {
                // Whether this body vertex is covered by the worn piece. For a boot, every race
                // body vertex on a foot or toe bone is hidden.
                BoneWeight w = bodyWeights[i];
                // Only the first weight slot decides a body vertex's bone, for both the foot test
                // and the exclusion test.
                Transform bone = w.boneIndex0 < bodyBones.Length ? bodyBones[w.boneIndex0] : null;
                bool footVertex = bone != null && (bone.name.Contains("Foot") || bone.name.Contains("Toe"));
                if (boot && footVertex)
                {
                    hide[i] = true;
                    hidden++;
                    bootHidden++;
                    continue;
                }
                if (shell)
                {
                    // The shell hides by anatomy weight (FullWeight over the shell-full regions):
                    // shell polygons rest flat on the skin, so the plain distance test misses
                    // per-vertex. When no regions are configured the shell keeps no hiding.
                    if (m_shellFull.Count > 0)
                    {
                        float coverage = FullWeight(w, bodyBones, boot); // a boot hides its own (foot) weight, not only the configured regions
                        if (coverage >= RaceModel.ShellHideWeight)
                        {
                            // near starts true when the near gate is off or the baked normals do
                            // not line up with the vertices; either way, coverage alone then hides
                            // the vertex.
                            bool near = RaceModel.ShellHideNearCm <= 0f || bodyNorm.Count != bodyWorld.Count;
                            if (!near)
                            {
                                // The normal measures the facing: a shell resting along the skin
                                // lies along the vertex normal with only a small sideways offset.
                                Vector3 wp = body.transform.TransformPoint(bodyWorld[i]);
                                Vector3 wn = body.transform.TransformDirection(bodyNorm[i]).normalized;
                                int[] c = cellOf(wp);
                                // The search reaches two cells each way, because the test allows a
                                // sideways offset of up to 2 cm on top of the gate along the
                                // normal.
                                for (int dx = -2; dx <= 2 && !near; dx++)
                                {
                                    for (int dy = -2; dy <= 2 && !near; dy++)
                                    {
                                        for (int dz = -2; dz <= 2 && !near; dz++)
                                        {
                                            List<Vector3> bucket;
                                            if (grid.TryGetValue(HKey(c[0] + dx, c[1] + dy, c[2] + dz), out bucket))
                                            {
                                                foreach (Vector3 s in bucket)
                                                {
                                                    Vector3 d = s - wp;
                                                    float along = Vector3.Dot(d, wn);
                                                    // A shell sample counts when it is within the
                                                    // configured gate of the vertex along its own
                                                    // normal (both ways bounded) and the sideways
                                                    // offset is small.
                                                    if (along >= -0.01f && along <= gate)
                                                    {
                                                        // Example: a sample 1 cm out along the normal and
                                                        // 1.5 cm sideways passes at a 3 cm gate, since
                                                        // 0.015² = 0.000225 ≤ 0.0004.
                                                        Vector3 perp = d - wn * along;
                                                        if (perp.sqrMagnitude <= 0.0004f)
                                                        {
                                                            near = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (near)
                            {
                                hide[i] = true;
                                hidden++;
                                shellHidden++;
                            }
                            else
                            {
                                shellAttempted++; // full-skin cover, but no shell polygon is near this vertex
                            }
                        }
                        else if (coverage >= 0.5f)
                        {
                            shellAttempted++; // partial cover, under the configured ShellHideWeight: shown by design
                        }
                    }
                    // Shell vertices never fall through to the distance test, whatever their
                    // coverage.
                    continue;
                }
                // Hand, foot, head and neck vertices are never hidden by the distance test.
                if (bone != null && (bone.name.Contains("Hand") || footVertex || bone.name == "Head" || bone.name == "Neck"))
                {
                    continue;
                }
                Vector3 wp2 = body.transform.TransformPoint(bodyWorld[i]);
                int[] c2 = cellOf(wp2);
                bool near2 = false;
                // Cells are exactly the gate wide, so every sample within the gate lies in the
                // vertex's own cell or one of its 26 neighbours.
                for (int dx = -1; dx <= 1 && !near2; dx++)
                {
                    for (int dy = -1; dy <= 1 && !near2; dy++)
                    {
                        for (int dz = -1; dz <= 1 && !near2; dz++)
                        {
                            List<Vector3> bucket;
                            if (grid.TryGetValue(HKey(c2[0] + dx, c2[1] + dy, c2[2] + dz), out bucket))
                            {
                                foreach (Vector3 s in bucket)
                                {
                                    if ((s - wp2).sqrMagnitude <= gate2)
                                    {
                                        near2 = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (near2)
                {
                    hide[i] = true;
                    hidden++;
                }
            }
            // This replaces any earlier mask for this piece, even one with nothing hidden. Its
            // length is the body's vertex count, which HideSync checks before use.
            m_hideBy[piece] = hide;
            // A detected boot also hides the race's own feet through the foot hide, unless the
            // piece is on the BootArmourNotBoot list.
            if (boot && !shell && RaceModel.BootHideArmourFoot && !Array.Exists(RaceModel.BootArmourNotBoot, delegate (string nb) { return piece.name.Contains(nb) || (piece.sharedMesh != null && piece.sharedMesh.name.Contains(nb)); }))
            {
                // The mask is already stored, so a throwing foot hide costs only the foot hide
                // itself, and the failure is logged.
                try
                {
                    string armourFoot = SetFootHide(piece, true, null, null);
                    Jotunn.Logger.LogInfo("RaceModel gearhide " + piece.name + " foot hide: " + (armourFoot ?? "none"));
                }
                catch (Exception ex) { Jotunn.Logger.LogWarning("RaceModel armour foot hide failed: " + ex.Message); }
            }
            RaceModel.LastHide = "gearhide " + piece.name + ": " + hidden + "/" + bodyWorld.Count + " race-body vertices under the piece (within " + RaceModel.GearHideCm.ToString("0.0") + " cm), " + samples + " armour samples" + (shell && shellHidden > 0 ? "; " + shellHidden + " race vertices of the fully covered regions (" + string.Join(", ", m_shellFull) + ") hidden (weight >= " + RaceModel.ShellHideWeight.ToString("0.00") + "; " + shellAttempted + " more at 0.5..threshold)" : "") + (boot ? "; boot (" + bootVerts + " piece verts on the foot bones): " + bootHidden + " race foot vertices hidden" : "; not a boot (" + bootVerts + " piece verts on the foot bones)");
            Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastHide);
            // Log the piece's hierarchy path and mesh identity so a disabled prefab, a disabled
            // parent chain or a wrong mesh/name can be told apart.
            try
            {
                // This is logging only; any failure here, such as a piece without a mesh, is
                // swallowed.
                System.Text.StringBuilder path = new System.Text.StringBuilder();
                for (Transform t = piece.transform; t != null; t = t.parent)
                {
                    path.Insert(0, t.name + "/");
                }
                Jotunn.Logger.LogInfo("RaceModel gearhide identity " + piece.name + ": path " + (path == null ? null : path.ToString()) + " mesh " + piece.sharedMesh.name + " verts " + piece.sharedMesh.vertexCount + " tris " + piece.sharedMesh.triangles.Length / 3 + " enabled " + piece.enabled + " boot " + boot + " onFoot " + bootVerts);
            }
            catch (Exception) { }
        }
        /// <summary>Summed weight of the vertex's bones belonging to a shell-full region.
        /// With boot, foot and toe bones count as full too.</summary>
        private float FullWeight(BoneWeight w, Transform[] bones, bool boot = false)
        {
            float sum = 0f;
            void Add(int bi, float wt)
            {
                // Zero weights, out-of-range slots and missing bones add nothing. Example: 0.6 on
                // a full-region bone and 0.4 elsewhere gives 0.6.
                if (wt <= 0f || bi >= bones.Length || bones[bi] == null) { return; }
                string n = bones[bi].name;
                if (boot && (n.Contains("Foot") || n.Contains("Toe"))) { sum += wt; return; }
                string region = ShellRegion(n);
                if (region != null && m_shellFull.Contains(region)) { sum += wt; }
            }
            Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
            return sum;
        }
        private void HideSync(RestState st)
        {
            if (!RaceModel.GearHide)
            {
                return;
            }
            // Unity's overloaded == reports destroyed renderers as null. They are removed first
            // because k.gameObject on one of them would throw in the sort below.
            foreach (SkinnedMeshRenderer stale in m_hideBy.Keys.Where(k => k == null).ToList())
            {
                m_hideBy.Remove(stale);
            }
            // Sorted by instance id so the signature is the same whenever the same pieces are worn.
            List<SkinnedMeshRenderer> ordered = m_hideBy.Keys.Where(k => k.gameObject.activeInHierarchy).OrderBy(k => k.GetInstanceID()).ToList();
            // Foot hides merge into the SAME triangle filter as the gear hides: hiding is a mesh
            // edit (tris0 + SetTriangles), never SetActive on renderers the game drives.
            // Owners that were destroyed are dropped.
            foreach (object key in m_footHideBy.Keys.Where(k => k == null || (k is UnityEngine.Object ko2 && ko2 == null)).ToList())
            {
                m_footHideBy.Remove(key);
            }
            // With nothing worn, the cover sets are dropped so they cannot go on hiding the body
            // through the union below.
            if (ordered.Count == 0)
            {
                // No piece worn: the body cover sets are cleared.
                if (m_coverHid != null || m_coverWebTri != null)
                {
                    m_coverHid = null;
                    m_coverWebTri = null;
                }
            }
            // The signature holds only the worn piece ids, the foot owner count, and the head
            // owner count with its hash sum. Cover, paint and hard-keep masks are read below, but
            // a change to them alone does not rebuild the triangles.
            string sig = string.Join(",", ordered.Select(k => k.GetInstanceID().ToString())) + (m_footHideBy.Count > 0 ? "|foot" + m_footHideBy.Count : "") + (m_headHideBy.Count > 0 ? "|head" + m_headHideBy.Count + "_" + m_headHideBy.Keys.Sum(k => k.GetHashCode()) : "");
            SkinnedMeshRenderer body = RaceBodyRenderer();
            if (body == null || body.sharedMesh == null)
            {
                return;
            }
            Mesh mesh = body.sharedMesh;
            if (m_hideMesh != mesh)
            {
                // Logs whether the saved original triangles survive the mesh change (kept) or
                // are rebuilt on the next hide (dropped).
                bool tris0Kept = m_tris0 != null && m_hideMesh != null && m_hideMesh.vertexCount == mesh.vertexCount && m_tris0.Length == mesh.subMeshCount;
                Jotunn.Logger.LogInfo("RaceModel tris0 mesh change: body " + GetInstanceID() + " old mesh " + (m_hideMesh == null ? "none" : m_hideMesh.GetInstanceID() + " " + m_hideMesh.name) + " -> new " + mesh.GetInstanceID() + " " + mesh.name + " (" + CountTris(mesh) + " tris on it now); saved originals " + (tris0Kept ? "KEPT (" + SavedTris() + " tris)" : "dropped"));
                m_hideMesh = mesh;
                // Saved originals index vertices by number, so they survive a mesh change only
                // when the vertex and submesh counts still match.
                if (!tris0Kept) { m_tris0 = null; }
                // Clearing the stored signature makes any non-empty signature differ, so the
                // filter is rebuilt on the new mesh.
                m_hideSig = "";
            }
            if (sig == m_hideSig)
            {
                return;
            }
            m_hideSig = sig;
            // Originals are saved before the first SetTriangles, and every later pass filters
            // these copies rather than the live mesh. Filtering the live mesh would leave a
            // dropped triangle impossible to bring back once the gear comes off.
            if (m_tris0 == null)
            {
                // The very first hide pass saves the ORIGINAL triangles; the log line below
                // names the live hide counts at that moment.
                m_tris0 = new int[mesh.subMeshCount][];
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    m_tris0[s] = mesh.GetTriangles(s);
                }
                Jotunn.Logger.LogInfo("RaceModel tris0 WRITE by HideSync: body " + GetInstanceID() + " mesh " + mesh.GetInstanceID() + " " + mesh.name + ", " + SavedTris() + " tris saved as the original (live footHide " + m_footHideBy.Count + ", hideBy " + m_hideBy.Count + ")");
            }
            // ONE triangle filter per mesh: union every worn gear piece's cover mask (m_hideBy)
            // with the feet mask (m_footHideBy) and the other cover masks.
            bool[] footAll = new bool[mesh.vertexCount];
            // jointHide collects only non-shell gear masks. Shell, foot, head, cover and paint
            // masks can drop a triangle only when all three of its vertices are set.
            bool[] jointHide = new bool[mesh.vertexCount];
            // Inactive pieces were filtered out of ordered, so their stored masks stay but hide
            // nothing until the pieces are active again.
            foreach (SkinnedMeshRenderer sr in ordered)
            {
                bool[] m = m_hideBy[sr];
                bool isShell = sr.name == "FEF_Shell";
                // A mask whose length differs from the current vertex count was built against
                // another mesh, and it is skipped rather than indexed.
                if (m.Length == footAll.Length)
                {
                    for (int i = 0; i < footAll.Length; i++)
                    {
                        if (m[i])
                        {
                            footAll[i] = true;
                            if (!isShell) { jointHide[i] = true; }
                        }
                    }
                }
            }
            foreach (bool[] fh in m_footHideBy.Values)
            {
                if (fh.Length == footAll.Length)
                {
                    for (int i = 0; i < footAll.Length; i++)
                    {
                        if (fh[i])
                        {
                            footAll[i] = true;
                        }
                    }
                }
            }
            foreach (bool[] hh in m_headHideBy.Values)
            {
                if (hh.Length == footAll.Length)
                {
                    for (int i = 0; i < footAll.Length; i++)
                    {
                        if (hh[i])
                        {
                            footAll[i] = true;
                        }
                    }
                }
            }
            if (m_coverHid != null && m_coverHid.Length == footAll.Length)
            {
                for (int i = 0; i < footAll.Length; i++)
                {
                    if (m_coverHid[i])
                    {
                        footAll[i] = true;
                    }
                }
            }
            // Painted-region hides join the same filter.
            if (m_paintHidV != null && m_paintHidV.Length == footAll.Length)
            {
                for (int i = 0; i < footAll.Length; i++)
                {
                    if (m_paintHidV[i])
                    {
                        footAll[i] = true;
                    }
                }
            }
            // Hard-kept vertices always stay shown.
            if (RaceModel.HardKeepHide && m_hardVert != null && m_hardVert.Length == footAll.Length)
            {
                // This runs after every union, so a hard-kept vertex overrides all masks, the
                // two-vertex joint rule included.
                for (int i = 0; i < footAll.Length; i++)
                {
                    if (m_hardVert[i])
                    {
                        footAll[i] = false;
                        jointHide[i] = false;
                    }
                }
            }
            int totalKept = 0, totalAll = 0;
            for (int s = 0; s < m_tris0.Length; s++)
            {
                int[] tri = m_tris0[s];
                List<int> keep = new List<int>(tri.Length);
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    totalAll++;
                    // A triangle is dropped when all three of its vertices are in the union, when
                    // two of them are under a non-shell gear piece, or when it is a listed web or
                    // head triangle. Example: two vertices under a gear piece and one outside
                    // drops the triangle; the same two under only a shell keep it, as cov is 2.
                    int cov = (footAll[tri[t]] ? 1 : 0) + (footAll[tri[t + 1]] ? 1 : 0) + (footAll[tri[t + 2]] ? 1 : 0);
                    int jo = (jointHide[tri[t]] ? 1 : 0) + (jointHide[tri[t + 1]] ? 1 : 0) + (jointHide[tri[t + 2]] ? 1 : 0);
                    bool coverWeb = m_coverWebTri != null && m_coverWebTri.Count > 0 && m_coverWebTri.Contains(WebKey(tri[t], tri[t + 1], tri[t + 2]));
                    // Headgear triangles hide while any head hide is active.
                    bool headTri = m_headTri != null && m_headHideBy.Count > 0 && m_headTri.Contains(WebKey(tri[t], tri[t + 1], tri[t + 2]));
                    if (coverWeb || headTri || cov == 3 || jo >= 2)
                    {
                        totalKept++;
                    }
                    else
                    {
                        keep.Add(tri[t]);
                        keep.Add(tri[t + 1]);
                        keep.Add(tri[t + 2]);
                    }
                }
                // calculateBounds false leaves the mesh bounds as they were with the full body.
                // Each pass rebuilds from m_tris0, so hiding stays reversible.
                mesh.SetTriangles(keep, s, false);
            }
            Jotunn.Logger.LogInfo("RaceModel gearhide: " + ordered.Count + " piece(s) worn, " + totalKept + "/" + totalAll + " body triangles hidden");
        }
        public string Prefab
        {
            get
            {
                if (m_race != null)
                {
                    return RaceModel.PrefabFor(m_race, m_model);
                }
                return null;
            }
        }
        /// <summary>Moves the right-hand socket by the race prefab's hold offset (millimetres,
        /// in the hand's own axes).</summary>
        private string ApplyHoldOffset()
        {
            Transform hand = m_vis != null ? m_vis.m_rightHand : null;
            if (hand == null)
            {
                return "none";
            }
            Vector3 offsetMm = RaceModel.HoldOffsetFor(Prefab);
            if (offsetMm == Vector3.zero)
            {
                return "0";
            }
            RememberSocket(hand);
            // TransformVector applies the hand's rotation and scale, and the parent's
            // InverseTransformVector brings the shift back into local position. Example: (0, 20,
            // 0) mm moves the socket 0.02 m along the hand's up axis at unit scale.
            Vector3 shift = hand.TransformVector(offsetMm / 1000f);
            // Without a parent, local position is world position, so the shift is added as it is.
            hand.localPosition += hand.parent != null ? hand.parent.InverseTransformVector(shift) : shift;
            return offsetMm.ToString("F0");
        }
        /// <summary>Moves and turns the left-hand socket by the race prefab's left hold offset
        /// (millimetres and Euler degrees).</summary>
        private string ApplyHoldOffsetLeft()
        {
            Transform hand = m_vis != null ? m_vis.m_leftHand : null;
            if (hand == null)
            {
                return "none";
            }
            KeyValuePair<Vector3, Vector3> offset = RaceModel.HoldOffsetLeftFor(Prefab);
            if (offset.Key == Vector3.zero && offset.Value == Vector3.zero)
            {
                return "0";
            }
            RememberSocket(hand);
            Vector3 shift = hand.TransformVector(offset.Key / 1000f);
            hand.localPosition += hand.parent != null ? hand.parent.InverseTransformVector(shift) : shift;
            if (offset.Value != Vector3.zero)
            {
                // Multiplying on the right turns the socket about its own axes. The shift above
                // used the axes from before this turn.
                hand.localRotation = hand.localRotation * Quaternion.Euler(offset.Value);
            }
            return offset.Key.ToString("F0") + " mm rot " + offset.Value.ToString("F0");
        }
        public string RefitSockets()
        {
            if (m_body == null || m_inst == null)
            {
                return "no race body built";
            }
            FitSockets(m_body);
            return RaceModel.LastFit;
        }
        /// <summary>The principal axis of an item's visible meshes in the item's own space:
        /// the centre, the unit axis and the extent along it.</summary>
        public static bool ItemAxis(GameObject inst, out Vector3 center, out Vector3 axis, out float lo, out float hi)
        {
            center = Vector3.zero;
            axis = Vector3.up;
            lo = hi = 0f;
            if (inst == null)
            {
                return false;
            }
            List<Vector3> points = new List<Vector3>();
            foreach (MeshFilter filter in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // A filter without a MeshRenderer still counts; only a disabled renderer excludes
                // its mesh.
                if (renderer != null && !renderer.enabled)
                {
                    continue;
                }
                Vector3[] verts = filter.sharedMesh.vertices;
                // Caps each mesh at roughly 800 to 1,599 sampled vertices. Example: 2,000 vertices
                // give stride 2 and 1,000 points.
                int stride = Math.Max(1, verts.Length / 800);
                for (int i = 0; i < verts.Length; i += stride)
                {
                    points.Add(inst.transform.InverseTransformPoint(filter.transform.TransformPoint(verts[i])));
                }
            }
            // Fewer than 8 sampled points give no axis.
            if (points.Count < 8)
            {
                return false;
            }
            foreach (Vector3 p in points)
            {
                center += p;
            }
            center /= points.Count;
            // The sums are not divided by the count; scaling the matrix leaves its dominant
            // direction unchanged.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (Vector3 p in points)
            {
                Vector3 d = p - center;
                xx += d.x * d.x;
                xy += d.x * d.y;
                xz += d.x * d.z;
                yy += d.y * d.y;
                yz += d.y * d.z;
                zz += d.z * d.z;
            }
            // Power iteration on the covariance matrix.
            axis = new Vector3(1f, 0.7f, 0.3f).normalized;
            // The start vector has no zero component, so it is never orthogonal to an axis-aligned
            // principal direction. The number of rounds is fixed at 24.
            for (int iteration = 0; iteration < 24; iteration++)
            {
                axis = new Vector3(xx * axis.x + xy * axis.y + xz * axis.z, xy * axis.x + yy * axis.y + yz * axis.z, xz * axis.x + yz * axis.y + zz * axis.z);
                // A vanishing product means the points have no spread along the current axis, for
                // example when all of them coincide.
                if (axis.sqrMagnitude < 1e-20f)
                {
                    return false;
                }
                axis.Normalize();
            }
            // The centre is the mean, so lo is at most 0 and hi at least 0.
            lo = float.MaxValue;
            hi = float.MinValue;
            foreach (Vector3 p in points)
            {
                float along = Vector3.Dot(p - center, axis);
                lo = Math.Min(lo, along);
                hi = Math.Max(hi, along);
            }
            return true;
        }
    }
}
