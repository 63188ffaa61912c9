/*
 * Builds per-bone radial profiles of a skinned mesh for a separate armature. For each armature
 * bone that has a GfAxis entry and a same-named mesh bone, it takes the bone's axis and length
 * from the bind poses and maps every vertex into that bone's bind space. It then bins each
 * vertex's radial distance into a grid of 6 length slices by 8 angle sectors. GfFrame builds the
 * perpendicular directions that GfCell uses to turn a point into slice fraction, angle and radius.
 * GfSample reads such a grid bilinearly with wrapping angles, and GfFill fills its NaN cells from
 * neighbours. A bone is kept only with at least 20 in-range points and a true GfTriBuild result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Returns null when the mesh is missing or unreadable, or when the vertex/weight or
        /// bone/bindpose counts disagree; otherwise returns an array parallel to armBones in which
        /// skipped bones stay null.
        /// </summary>
        private static GfBone[] GfVanillaGrids(SkinnedMeshRenderer van, Transform[] armBones, Matrix4x4[] armBp, Matrix4x4 armL2W)
        {
            Mesh mesh = van != null ? van.sharedMesh : null;
            if (mesh == null || !mesh.isReadable)
            {
                return null;
            }
            Transform[] bones = van.bones;
            Matrix4x4[] bindposes = mesh.bindposes;
            Vector3[] verts = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            int[] tris = mesh.triangles;
            // Later steps index weights by vertex and bindposes by bone, so both pairs of lengths
            // must match.
            if (weights.Length != verts.Length || bindposes.Length != bones.Length)
            {
                return null;
            }

            // Null bones are skipped and the first bone with a given name wins, so later
            // duplicates are never looked up.
            var boneIndex = new Dictionary<string, int>();
            for (int bi = 0; bi < bones.Length; bi++)
            {
                if (bones[bi] != null && !boneIndex.ContainsKey(bones[bi].name))
                {
                    boneIndex[bones[bi].name] = bi;
                }
            }

            var vertGroup = new string[verts.Length];
            for (int vi = 0; vi < verts.Length; vi++)
            {
                int b0 = weights[vi].boneIndex0;
                // Each vertex takes the group of its boneIndex0 bone, falling back to "torso" when
                // that index is out of range or the bone is null.
                vertGroup[vi] = b0 < bones.Length && bones[b0] != null ? RaceModel.GfGroup(bones[b0].name) : "torso";
            }

            var result = new GfBone[armBones.Length];
            for (int ai = 0; ai < armBones.Length; ai++)
            {
                Transform bone = armBones[ai];
                string childName;
                int idx;
                // Skips armature bones that are null, have no GfAxis entry, or have no same-named
                // bone in the mesh.
                if (bone == null || !RaceModel.GfAxis.TryGetValue(bone.name, out childName) || !boneIndex.TryGetValue(bone.name, out idx))
                {
                    continue;
                }

                Matrix4x4 bind = bindposes[idx];
                Vector3 axis;
                float len;
                int childIdx;
                if (childName != null && boneIndex.TryGetValue(childName, out childIdx))
                {
                    // The child's bindpose inverse maps its local origin into mesh space, and bind
                    // maps that into this bone's space, giving the vector from this bone's origin
                    // to the child's.
                    Vector3 toChild = bind.MultiplyPoint3x4(bindposes[childIdx].inverse.MultiplyPoint3x4(Vector3.zero));
                    len = toChild.magnitude;
                    axis = toChild / Mathf.Max(1e-06f, len);
                }
                else
                {
                    int parentIdx;
                    if (bone.parent == null || !boneIndex.TryGetValue(bone.parent.name, out parentIdx))
                    {
                        continue;
                    }
                    // With no usable child, the axis points away from the parent's origin and the
                    // length is 0.9 of that distance: a parent 0.3 away gives len 0.27.
                    Vector3 awayFromParent = -bind.MultiplyPoint3x4(bindposes[parentIdx].inverse.MultiplyPoint3x4(Vector3.zero));
                    len = awayFromParent.magnitude * 0.9f;
                    axis = awayFromParent.normalized;
                }

                // Degenerate bones whose child or parent sits on their own origin are dropped.
                if (len < 0.0001f)
                {
                    continue;
                }

                var gb = new GfBone
                {
                    Axis = axis,
                    Len = len,
                    Valid = true,
                    Unit = bones[idx] != null ? Mathf.Max(0.0001f, bones[idx].lossyScale.x) : 1f
                };
                GfFrame(axis, out gb.E1, out gb.E2);
                string group = RaceModel.GfGroup(bone.name);
                // The 6 by 8 lists are created lazily, so empty cells stay null.
                var cells = new List<float>[6, 8];
                var all = new List<float>();

                for (int vi = 0; vi < verts.Length; vi++)
                {
                    // Vertices from other groups are processed only when GfKeepPts is set, and
                    // only to be recorded as other-group points.
                    if (vertGroup[vi] != group && !GfKeepPts)
                    {
                        continue;
                    }
                    Vector3 local = bind.MultiplyPoint3x4(verts[vi]);
                    float t01, ang, r;
                    GfCell(gb, local, out t01, out ang, out r);
                    if (vertGroup[vi] != group)
                    {
                        if (t01 >= 0f && t01 < 1f)
                        {
                            (gb.P ?? (gb.P = new GfPts())).AddOth(t01, ang, r, vertGroup[vi]);
                        }
                    }
                    else if (t01 >= 0f && t01 < 1f)
                    {
                        // For example, t01 = 0.5 gives row 3; ang = 0 gives (0 + 0.5) * 8 = 4, so
                        // column 4; ang = pi gives 8, clamped to 7.
                        int row = Mathf.Min((int)(t01 * 6f), 5);
                        int col = Mathf.Min((int)((ang / 6.2831855f + 0.5f) * 8f), 7);
                        List<float> cell = cells[row, col];
                        if (cell == null)
                        {
                            cell = new List<float>();
                            cells[row, col] = cell;
                        }
                        cell.Add(r);
                        all.Add(r);
                        if (GfKeepPts)
                        {
                            (gb.P ?? (gb.P = new GfPts())).Add(t01, ang, r);
                        }
                    }
                }

                // armBp is indexed by ai, so it must be parallel to armBones.
                if (all.Count >= 20 && GfTriBuild("vanilla", bone.name, gb, bind, van.transform.localToWorldMatrix, verts, tris, vertGroup, group, GfWorldPerLocal(armL2W, armBp[ai], gb.Axis), gb.Unit, false))
                {
                    if (GfKeepPts)
                    {
                        GfCellStats(gb, cells);
                        // With a bone x scale of 1 the spacing argument is 1.5 / 100 = 0.015.
                        GfDensify(gb, bind, verts, tris, vertGroup, group, 1.5f / (100f * Mathf.Max(0.0001f, bone.lossyScale.x)));
                    }
                    result[ai] = gb;
                }
            }
            return result;
        }

        /// <summary>
        /// Sorts the caller's list in place and returns NaN when it is empty; p = 0.5 over 5 items
        /// picks index 2, the median.
        /// </summary>
        private static float Pct(List<float> l, float p)
        {
            if (l.Count == 0)
            {
                return float.NaN;
            }
            l.Sort();
            return l[Mathf.Clamp(Mathf.RoundToInt(p * (l.Count - 1)), 0, l.Count - 1)];
        }

        private static void GfFrame(Vector3 axis, out Vector3 e1, out Vector3 e2)
        {
            // World up is swapped for right when the axis is nearly vertical, so the cross product
            // does not collapse toward zero.
            Vector3 reference = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right;
            e1 = Vector3.Cross(axis, reference).normalized;
            // Both results are perpendicular to the axis and to each other, so together they give
            // a plane to measure angles in.
            e2 = Vector3.Cross(axis, e1).normalized;
        }

        private static void GfCell(GfBone gb, Vector3 u, out float t01, out float ang, out float r)
        {
            float along = Vector3.Dot(u, gb.Axis);
            Vector3 radial = u - along * gb.Axis;
            r = radial.magnitude;
            // The angle is in the range -pi to pi, measured from E1 toward E2.
            ang = Mathf.Atan2(Vector3.Dot(radial, gb.E2), Vector3.Dot(radial, gb.E1));
            // Maps positions from -0.25 len to 1.25 len onto 0 to 1: along = 0 gives 0.167 and
            // along = len gives 0.833, so the slices reach a quarter length past each end.
            t01 = (along / Mathf.Max(1e-05f, gb.Len) + 0.25f) / 1.5f;
        }

        private static float GfSample(float[,] g, float t01, float ang)
        {
            // The minus 0.5 centres samples on cells, and rows clamp at the ends instead of
            // wrapping.
            float rowPos = Mathf.Clamp(t01 * 6f - 0.5f, 0f, 5f);
            float colPos = (ang / 6.2831855f + 0.5f) * 8f - 0.5f;
            int row0 = Mathf.FloorToInt(rowPos);
            int row1 = Mathf.Min(row0 + 1, 5);
            float rowFrac = rowPos - row0;
            int col0 = Mathf.FloorToInt(colPos);
            int col1 = col0 + 1;
            float colFrac = colPos - col0;
            int cols = 8;
            // Columns wrap because angle is circular: ang = -pi gives colPos -0.5, col0 -1 becomes
            // 7 and col1 0, so the result blends the last and first sectors half and half.
            col0 = (col0 % cols + cols) % cols;
            col1 = (col1 % cols + cols) % cols;
            return Mathf.Lerp(Mathf.Lerp(g[row0, col0], g[row0, col1], colFrac), Mathf.Lerp(g[row1, col0], g[row1, col1], colFrac), rowFrac);
        }

        private static void GfFill(float[,] g, float fallback)
        {
            int rows = 6;
            int cols = 8;
            var neighbours = new[] { (-1, 0), (1, 0), (0, -1), (0, 1) };
            for (int pass = 0; pass < 6; pass++)
            {
                // Each pass reads from a snapshot, so cells filled in this pass do not feed others
                // in the same pass and filling spreads one step per pass.
                var snapshot = (float[,])g.Clone();
                bool unresolved = false;
                for (int ri = 0; ri < rows; ri++)
                {
                    for (int ci = 0; ci < cols; ci++)
                    {
                        if (!float.IsNaN(g[ri, ci]))
                        {
                            continue;
                        }
                        float sum = 0f;
                        int count = 0;
                        foreach (var (dr, dc) in neighbours)
                        {
                            int nr = ri + dr;
                            // Neighbours wrap across columns but not across rows.
                            int nc = ((ci + dc) % cols + cols) % cols;
                            if (nr >= 0 && nr < rows && !float.IsNaN(snapshot[nr, nc]))
                            {
                                sum += snapshot[nr, nc];
                                count++;
                            }
                        }
                        if (count > 0)
                        {
                            g[ri, ci] = sum / count;
                        }
                        else
                        {
                            unresolved = true;
                        }
                    }
                }
                if (!unresolved)
                {
                    // Stops early once a pass leaves no cell unfilled.
                    break;
                }
            }
            // Cells still NaN after six passes, such as every cell of an all-NaN grid, take the
            // fallback value.
            for (int ri = 0; ri < rows; ri++)
            {
                for (int ci = 0; ci < cols; ci++)
                {
                    if (float.IsNaN(g[ri, ci]))
                    {
                        g[ri, ci] = fallback;
                    }
                }
            }
        }
    }
}
