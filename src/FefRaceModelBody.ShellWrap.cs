/*
 * Deforms a cloned skinned shell mesh so it sits on or just outside the race body's current pose,
 * and returns a one-line status summary. Both meshes are skinned into world space by blending four
 * bone matrices per vertex. The race body's vertices go into a spatial hash. Each shell edit is
 * made in world space and carried back into the clone's bind space through the inverse of that
 * vertex's blended matrix. For the "shell" label an optional radial or segment fit reshapes the
 * limbs and torso first, then up to three push passes enforce the margin, then the feet get a boot
 * fit. The clone receives the new vertices only at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Wrap a skinned costume shell around the race body. Shell verts inside the body are
        /// pushed out along the body's outward direction to a margin; outward verts are left.
        /// </summary>
        // `target`, when given, sets each vertex's own distance from the body. A null target keeps
        // the per-vertex margin.
        internal string WrapShellOutside(SkinnedMeshRenderer shell, Mesh clone, Matrix4x4[] nb,
            float reach = 0.12f, float marginCm = -1f, float marginMaxCm = -1f,
            string label = "shell", float[] target = null)
        {
            // Only the default "shell" label obeys the ShellWrap switch; a call with any other
            // label always goes on to wrap.
            if (label == "shell" && !RaceModel.ShellWrap)
            {
                return "wrap off";
            }
            // Both early returns leave the clone untouched and return a short status string
            // instead of a summary.
            SkinnedMeshRenderer raceBody = RaceBodyRenderer();
            if (raceBody == null || raceBody.sharedMesh == null)
            {
                return "no race body";
            }

            // These shell arrays are read from the clone, while the bones come from the live
            // renderer, so sW and nb are paired with sBones by index.
            Transform[] sBones = shell.bones;
            BoneWeight[] sW = clone.boneWeights;
            Vector3[] sV = clone.vertices;
            Vector3[] sN = clone.normals;
            // Every later loop indexes sW by shell vertex and nb by shell bone, so one weight per
            // vertex and one nb matrix per shell bone are required; sN may still be null or
            // mismatched, which the push pass handles separately.
            if (sW == null || sW.Length != sV.Length || nb == null || nb.Length != sBones.Length)
            {
                return "no weights";
            }

            Mesh b = raceBody.sharedMesh;
            Vector3[] bV = b.vertices;
            Vector3[] bN = b.normals;
            BoneWeight[] bW = b.boneWeights;
            Matrix4x4[] bBp = b.bindposes;
            Transform[] bBones = raceBody.bones;
            // The race body needs a normal and a weight per vertex, and one bindpose per bone,
            // because each is indexed in step with the other below.
            if (bN == null || bN.Length != bV.Length || bW == null || bW.Length != bV.Length ||
                bBp.Length != bBones.Length)
            {
                return "race body not skinnable here";
            }

            // bp[i] is the usual skinning matrix: the bone's current world matrix times its
            // bindpose, mapping a bind-space vertex to world space; a missing bone gives identity.
            Matrix4x4[] bp = new Matrix4x4[bBones.Length];
            for (int i = 0; i < bBones.Length; i++)
            {
                bp[i] = bBones[i] != null ? bBones[i].localToWorldMatrix * bBp[i] : Matrix4x4.identity;
            }

            // wposB and wnB are the race body in world space in its current pose; every later
            // search, profile and boot measurement reads these arrays rather than the mesh.
            Vector3[] wposB = new Vector3[bV.Length];
            Vector3[] wnB = new Vector3[bV.Length];
            Vector3 cB = Vector3.zero;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < bV.Length; i++)
            {
                BoneWeight bw = bW[i];
                int[] idx = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                // new Matrix4x4() is all zeros, so m ends up as the weight-blended sum of the
                // influencing bone matrices (linear blend skinning); a vertex whose weights are
                // all zero or out of range keeps a zero matrix and lands at the world origin.
                Matrix4x4 m = new Matrix4x4();
                for (int k = 0; k < 4; k++)
                {
                    // Zero weights are skipped to save work, and an index past bp would throw, so
                    // it is skipped too.
                    if (wt[k] <= 0f || idx[k] >= bp.Length)
                    {
                        continue;
                    }

                    // Matrix4x4's int indexer walks all 16 elements, so this adds weight times
                    // matrix element by element.
                    for (int e = 0; e < 16; e++)
                    {
                        m[e] += bp[idx[k]][e] * wt[k];
                    }
                }
                // MultiplyPoint3x4 applies the blended matrix with translation; MultiplyVector on
                // the next line uses only the 3x3 part, so normals are rotated and scaled, then
                // renormalised.
                wposB[i] = m.MultiplyPoint3x4(bV[i]);
                wnB[i] = m.MultiplyVector(bN[i]).normalized;
                // cB, minY and maxY only feed the summary text at the end.
                cB += wposB[i];
                minY = Mathf.Min(minY, wposB[i].y);
                maxY = Mathf.Max(maxY, wposB[i].y);
            }

            // Max(1, ...) keeps an empty race mesh from dividing by zero; cB then stays at zero.
            cB /= Mathf.Max(1, bV.Length);

            // Race body verts in a coarse spatial hash; head and neck verts may be left out.
            float cell = 0.04f;
            // FloorToInt keeps negative coordinates in the correct cell: with 0.04 cells, x =
            // -0.01 falls in cell -1 and x = 0.01 in cell 0.
            Vector3Int cellOf(Vector3 p)
            {
                return new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
            }

            Dictionary<Vector3Int, List<int>> grid = new Dictionary<Vector3Int, List<int>>();
            // headBone[i] is true for bones named Neck or Head and for every descendant of the
            // Head bone; IsChildOf also returns true for Head itself.
            bool[] headBone = new bool[bBones.Length];
            Transform head = Array.Find(bBones, x => x != null && x.name == "Head");
            for (int i = 0; i < bBones.Length; i++)
            {
                headBone[i] = bBones[i] != null && (bBones[i].name == "Neck" || bBones[i].name == "Head" ||
                    head != null && bBones[i].IsChildOf(head));
            }
            // With a threshold below 1, a race vertex whose summed head/neck weight exceeds it is
            // never put in the grid; e.g. at 0.5 a vertex weighted 0.7 to Head is left out, so no
            // shell vertex can be pushed against it.
            bool skipHead = label == "shell" && RaceModel.ShellWrapHeadSkip < 1f;
            for (int i = 0; i < wposB.Length; i++)
            {
                if (skipHead)
                {
                    BoneWeight bw = bW[i];
                    // Each of the four bone indices is range-checked against headBone before
                    // lookup, and only weights on head or neck bones are summed.
                    float headWeight =
                        (bw.boneIndex0 < headBone.Length && headBone[bw.boneIndex0] ? bw.weight0 : 0f) +
                        (bw.boneIndex1 < headBone.Length && headBone[bw.boneIndex1] ? bw.weight1 : 0f) +
                        (bw.boneIndex2 < headBone.Length && headBone[bw.boneIndex2] ? bw.weight2 : 0f) +
                        (bw.boneIndex3 < headBone.Length && headBone[bw.boneIndex3] ? bw.weight3 : 0f);
                    if (headWeight > RaceModel.ShellWrapHeadSkip)
                    {
                        continue;
                    }
                }
                // Each grid cell holds the indices of the race vertices inside it; the push pass
                // later scans a cube of neighbouring cells around each shell vertex.
                Vector3Int key = cellOf(wposB[i]);
                if (!grid.TryGetValue(key, out List<int> list))
                {
                    grid[key] = list = new List<int>();
                }
                list.Add(i);
            }

            // sBoneM is built like bp, with nb[i] standing in for the bindpose of shell bone i; it
            // maps clone vertices to world space for every later shell skinning step.
            Matrix4x4[] sBoneM = new Matrix4x4[sBones.Length];
            for (int i = 0; i < sBones.Length; i++)
            {
                sBoneM[i] = sBones[i] != null ? sBones[i].localToWorldMatrix * nb[i] : Matrix4x4.identity;
            }
            // cells is the search radius in grid cells around a shell vertex, never below 3; with
            // the default reach of 0.12 and cells of 0.04 it is about 3, so a block of roughly 7 x
            // 7 x 7 cells is scanned.
            int cells = Mathf.Max(3, Mathf.CeilToInt(reach / cell));
            int pushed = 0;
            int near = 0;
            float largest = 0f;
            // A margin argument of zero or below selects the RaceModel default; both values are in
            // centimetres and converted to metres only where they are used.
            float mcm = marginCm > 0f ? marginCm : RaceModel.ShellMarginCm;
            float mmax = marginMaxCm > 0f ? marginMaxCm : RaceModel.ShellMarginMaxCm;

            // Outward margin per shell vertex: the mean length of the triangle edges it touches,
            // times the edge fraction, clamped to the margin range in cm.
            int[] tris = clone.triangles;
            // edgeN and edgeSum accumulate, per vertex, how many triangle edges touch it and their
            // total length in bind space.
            int[] edgeN = new int[sV.Length];
            float[] edgeSum = new float[sV.Length];
            // Verts in no triangle are left alone.
            bool[] inTri = new bool[sV.Length];
            // The t + 2 bound stops before a trailing incomplete triangle, so a triangles array
            // whose length is not a multiple of 3 is not over-read.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];
                inTri[i0] = inTri[i1] = inTri[i2] = true;
                float e01 = (sV[i0] - sV[i1]).magnitude;
                float e12 = (sV[i1] - sV[i2]).magnitude;
                float e20 = (sV[i2] - sV[i0]).magnitude;
                // Each corner gets the two triangle edges that meet at it, so an edge shared by
                // two triangles is counted once per triangle.
                edgeSum[i0] += e01 + e20;
                edgeN[i0] += 2;
                edgeSum[i1] += e01 + e12;
                edgeN[i1] += 2;
                edgeSum[i2] += e12 + e20;
                edgeN[i2] += 2;
            }

            // Foot and toe verts keep their vanilla shape (boots).
            int bootKept = 0;
            // The inTri mask gates the radial fit, the segment fit and the push passes; clearing
            // it here keeps foot and toe vertices out of all three.
            for (int i = 0; i < sV.Length; i++)
            {
                if (!inTri[i])
                {
                    continue;
                }
                // Only the primary influence (boneIndex0) decides whether a vertex belongs to a
                // foot, so a vertex weighted mostly to the shin but listed with a foot bone first
                // still counts as foot.
                int bi = sW[i].boneIndex0;
                Transform bone = bi < sBones.Length ? sBones[bi] : null;
                if (bone != null && (bone.name.Contains("Foot") || bone.name.Contains("Toe")))
                {
                    inTri[i] = false;
                    // bootKept both reports these vertices in the summary and enables the boot fit
                    // step further down.
                    bootKept++;
                }
            }
            // These foot transforms give the reference height for the boot-top margin taper in the
            // push pass.
            Transform leftFoot = Array.Find(sBones, x => x != null && x.name == "LeftFoot");
            Transform rightFoot = Array.Find(sBones, x => x != null && x.name == "RightFoot");

            // The margin grows with local mesh density: a mean edge of 0.02 m with an edge
            // fraction of 0.5 gives 1 cm, which is then clamped into [mcm, mmax] and divided by
            // 100 to metres; a vertex with no edges gets mcm, and if mcm exceeds mmax the result
            // is mmax.
            float marginOf(int vi)
            {
                float edge = edgeN[vi] > 0 ? edgeSum[vi] / edgeN[vi] : 0f;
                return Mathf.Min(mmax, Mathf.Max(mcm, 100f * edge * RaceModel.ShellMarginEdgeFrac)) / 100f;
            }

            // Child bone a segment runs towards.
            string rfChild(string boneName)
            {
                // All four torso bones aim at Neck, so each torso profile's axis runs from that
                // bone up towards the neck.
                if (boneName == "Hips" || boneName == "Spine" || boneName == "Spine1" || boneName == "Spine2")
                {
                    return "Neck";
                }
                // Any other name without a Left or Right prefix, and hands, feet and toes, yield
                // null, and such bones get no radial profile.
                string side = boneName.StartsWith("Left") ? "Left" : boneName.StartsWith("Right") ? "Right" : null;
                if (side == null)
                {
                    return null;
                }
                string part = boneName.Substring(side.Length);
                if (part == "UpLeg")
                {
                    return side + "Leg";
                }
                if (part == "Leg")
                {
                    return side + "Foot";
                }
                if (part == "Shoulder")
                {
                    return side + "Arm";
                }
                if (part == "Arm")
                {
                    return side + "ForeArm";
                }
                if (part == "ForeArm")
                {
                    return side + "Hand";
                }
                return null;
            }

            // Share of an upper-leg vertex handed to the hips, by its position along the thigh.
            float rfRedir(float along)
            {
                // along is the fraction of the thigh length from the hip joint towards the knee:
                // up to 0.05 everything goes to the hips, from 0.35 nothing does, and at 0.2 the
                // input is 0.5 so SmoothStep returns 0.5.
                return 1f - Mathf.SmoothStep(0f, 1f, (along - 0.05f) / 0.3f);
            }

            // Body group: 1 torso, 2/3 left/right leg, 4/5 left/right arm, 0 none.
            int rfG(string boneName)
            {
                // The returned number is also an offset into the six-slot groupW row per race
                // vertex, so slot 0 stays unused.
                if (boneName == "Hips" || boneName == "Spine" || boneName == "Spine1" || boneName == "Spine2")
                {
                    return 1;
                }
                bool left = boneName.StartsWith("Left");
                bool right = boneName.StartsWith("Right");
                if (!left && !right)
                {
                    return 0;
                }
                // Substring strips the four letters of "Left" or five of "Right", leaving parts
                // such as "UpLeg" or "ForeArm".
                string part = boneName.Substring(left ? 4 : 5);
                if (part == "UpLeg" || part == "Leg" || part == "Foot")
                {
                    return left ? 2 : 3;
                }
                if (part == "Shoulder" || part == "Arm" || part == "ForeArm" || part == "Hand")
                {
                    return left ? 4 : 5;
                }
                return 0;
            }

            string sfGroup(string boneName)
            {
                // Unlike rfG, this grouping puts Neck in the torso and has no group for shoulders,
                // hands or feet.
                if (boneName == "Hips" || boneName.StartsWith("Spine") || boneName == "Neck")
                {
                    return "torso";
                }
                string side = boneName.StartsWith("Left") ? "L" : boneName.StartsWith("Right") ? "R" : null;
                if (side == null)
                {
                    return null;
                }
                // EndsWith("Leg") also matches UpLeg, and EndsWith("Arm") matches ForeArm, so each
                // limb forms one group per side.
                if (boneName.EndsWith("UpLeg") || boneName.EndsWith("Leg"))
                {
                    return side + "leg";
                }
                if (boneName.EndsWith("Arm"))
                {
                    return side + "arm";
                }
                return null;
            }

            float sfPct(List<float> sorted, float pct)
            {
                // Nearest-rank percentile on a list already sorted ascending: with 10 entries and
                // pct 0.85 the index is round(7.65) = 8. Callers only pass non-empty lists, since
                // an empty one would make the index -1.
                return sorted[Mathf.Clamp(Mathf.RoundToInt(pct * (sorted.Count - 1)), 0, sorted.Count - 1)];
            }

            // The player's up axis is the torso axis in the segment fit and the height axis for
            // the boot-top margin taper.
            Vector3 up = transform.up;

            // The radial fit takes precedence; the segment fit runs only when ShellRadial is off,
            // so at most one of the two reshapes the shell.
            if (label == "shell" && RaceModel.ShellRadial)
            {
                // Radial fit: per bone segment, a 40 x 12 (length x angle) profile of the race
                // body's radius, onto which each shell vertex is re-placed.
                int sCount = sBones.Length;
                // Shell bone names decide which race bones count as foreign; the race body may
                // carry bones the shell does not.
                HashSet<string> shellNames = new HashSet<string>();
                foreach (Transform sb in sBones)
                {
                    if (sb != null)
                    {
                        shellNames.Add(sb.name);
                    }
                }
                bool[] hasProfile = new bool[sCount];
                Vector3[] vanillaChild = new Vector3[sCount];
                Vector3[] raceChild = new Vector3[sCount];
                float[][] profiles = new float[sCount][];
                List<string> radialLog = new List<string>();
                // A race bone is foreign when it is missing or has no same-named bone in the
                // shell.
                bool[] foreignBone = new bool[bBones.Length];
                for (int k = 0; k < bBones.Length; k++)
                {
                    foreignBone[k] = bBones[k] == null || !shellNames.Contains(bBones[k].name);
                }
                // skipRace drops race vertices mostly on the head (over 0.5) or noticeably on
                // foreign bones (over 0.3) from every profile; this uses fixed thresholds,
                // independent of ShellWrapHeadSkip.
                bool[] skipRace = new bool[wposB.Length];
                for (int vi = 0; vi < wposB.Length; vi++)
                {
                    BoneWeight bw = bW[vi];
                    int[] idx = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                    float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                    float headW = 0f;
                    float foreignW = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        if (wt[k] <= 0f || idx[k] >= bBones.Length)
                        {
                            continue;
                        }
                        if (headBone[idx[k]])
                        {
                            headW += wt[k];
                        }
                        if (foreignBone[idx[k]])
                        {
                            foreignW += wt[k];
                        }
                    }
                    skipRace[vi] = headW > 0.5f || foreignW > 0.3f;
                }
                // hipsIndex is a shell bone index; hip redistribution of shell weights later needs
                // it to have a profile.
                int hipsIndex = Array.FindIndex(sBones, x => x != null && x.name == "Hips");
                int[] upLeg = new int[2];
                Matrix4x4[] upLegInv = new Matrix4x4[2];
                Vector3[] kneeDir = new Vector3[2];
                float[] kneeLen = new float[2];
                for (int side = 0; side < 2; side++)
                {
                    string sideName = side == 0 ? "Left" : "Right";
                    // upLeg[side] is an index into the race bones, while the knee is looked up
                    // among the shell bones, so both skeletons must use the same bone names.
                    upLeg[side] = Array.FindIndex(bBones, x => x != null && x.name == sideName + "UpLeg");
                    Transform knee = Array.Find(sBones, x => x != null && x.name == sideName + "Leg");
                    if (upLeg[side] < 0 || knee == null)
                    {
                        upLeg[side] = -1;
                    }
                    else
                    {
                        // The knee position in the race thigh's local frame gives the thigh
                        // direction and length used to measure how far along the thigh a race
                        // vertex sits.
                        Vector3 kneeLocal = bBones[upLeg[side]].InverseTransformPoint(knee.position);
                        upLegInv[side] = bBones[upLeg[side]].worldToLocalMatrix;
                        kneeDir[side] = kneeLocal.normalized;
                        // The 1e-06 floor keeps the later division by kneeLen finite when the knee
                        // sits on the hip joint.
                        kneeLen[side] = Mathf.Max(1e-06f, kneeLocal.magnitude);
                    }
                }
                // groupOf caches rfG per race bone so the per-vertex loop does no string work.
                int[] groupOf = new int[bBones.Length];
                for (int k = 0; k < bBones.Length; k++)
                {
                    groupOf[k] = bBones[k] != null ? rfG(bBones[k].name) : 0;
                }
                // groupW holds six floats per race vertex: the weight that vertex gives to each
                // body group, with slots 1 to 5 used.
                float[] groupW = new float[wposB.Length * 6];
                for (int vi = 0; vi < wposB.Length; vi++)
                {
                    if (skipRace[vi])
                    {
                        continue;
                    }
                    BoneWeight bw = bW[vi];
                    int[] idx = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                    float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                    for (int k = 0; k < 4; k++)
                    {
                        if (wt[k] <= 0f || idx[k] >= bBones.Length)
                        {
                            continue;
                        }
                        int grp = groupOf[idx[k]];
                        if (grp == 0)
                        {
                            continue;
                        }
                        float w = wt[k];
                        for (int side = 0; side < 2; side++)
                        {
                            if (idx[k] == upLeg[side])
                            {
                                // On a thigh weight, the share rfRedir returns is moved to the
                                // torso slot; e.g. weight 0.8 at 0.2 along the thigh gives toHips
                                // 0.5, so 0.4 goes to torso and 0.4 stays on the leg.
                                float toHips = rfRedir(Vector3.Dot(upLegInv[side].MultiplyPoint3x4(wposB[vi]), kneeDir[side]) / kneeLen[side]);
                                groupW[vi * 6 + 1] += w * toHips;
                                w *= 1f - toHips;
                            }
                        }
                        // w here is what remains after any hip redistribution; for non-thigh bones
                        // it is the full weight.
                        groupW[vi * 6 + grp] += w;
                    }
                }

                // Each iteration may build a 40 x 12 radius profile for one shell bone from race
                // vertices belonging mostly to that bone's body group.
                for (int bi = 0; bi < sCount; bi++)
                {
                    Transform bone = sBones[bi];
                    if (bone == null)
                    {
                        continue;
                    }
                    string childName = rfChild(bone.name);
                    if (childName == null)
                    {
                        continue;
                    }
                    int ci = Array.FindIndex(sBones, x => x != null && x.name == childName);
                    // Array.IndexOf compares Transform references, so a profile is only built when
                    // the shell bone is the very same Transform that the race body skins with.
                    if (ci < 0 || Array.IndexOf(bBones, bone) < 0)
                    {
                        continue;
                    }
                    // nb[ci].inverse maps the child's local origin back to bind space and nb[bi]
                    // maps it into the parent's frame, giving the segment vector at bind time;
                    // raceOff is the same vector in the current pose.
                    Vector3 vanillaOff = nb[bi].MultiplyPoint3x4(nb[ci].inverse.MultiplyPoint3x4(Vector3.zero));
                    Vector3 raceOff = bone.InverseTransformPoint(sBones[ci].position);
                    // A segment shorter than 0.0001 has no usable axis, so that bone is skipped.
                    if (vanillaOff.magnitude < 0.0001f || raceOff.magnitude < 0.0001f)
                    {
                        continue;
                    }
                    // AxisFrame returns the segment direction and two side directions; the angle
                    // around the segment is measured from side0 towards side1 below and in the
                    // placement step.
                    AxisFrame(raceOff, out Vector3 axis, out Vector3 side0, out Vector3 side1);
                    float len = raceOff.magnitude;
                    Matrix4x4 toLocal = bone.worldToLocalMatrix;
                    // 480 buckets are the 40 rows along the segment times 12 angular columns; each
                    // bucket list is created on first use.
                    List<float>[] samples = new List<float>[480];
                    int count = 0;
                    int group = rfG(bone.name);
                    for (int vi = 0; vi < wposB.Length; vi++)
                    {
                        // A race vertex feeds this profile only if at least half of its group
                        // weight belongs to this bone's group.
                        if (skipRace[vi] || groupW[vi * 6 + group] < 0.5f)
                        {
                            continue;
                        }
                        Vector3 lp = toLocal.MultiplyPoint3x4(wposB[vi]);
                        float along = Vector3.Dot(lp, axis);
                        float tt = along / len;
                        // tt is the position along the segment in segment lengths; only -2 to 3 is
                        // sampled, so the profile reaches two lengths behind the joint and two
                        // past the child.
                        if (tt < -2f || tt >= 3f)
                        {
                            continue;
                        }
                        Vector3 radial = lp - axis * along;
                        // Five segment lengths over 40 rows make each row 0.125 long: tt = 0 lands
                        // in row 16 and tt = 1 in row 24.
                        int row = Mathf.Clamp((int)((tt + 2f) / 5f * 40f), 0, 39);
                        // Atan2 gives -pi to pi, mapped to 0..12: angle -pi goes to column 0 and
                        // angle 0 to column 6; the clamp keeps angle pi in column 11.
                        int col = Mathf.Clamp((int)((Mathf.Atan2(Vector3.Dot(radial, side1), Vector3.Dot(radial, side0)) + Mathf.PI) / (2f * Mathf.PI) * 12f), 0, 11);
                        if (samples[row * 12 + col] == null)
                        {
                            samples[row * 12 + col] = new List<float>();
                        }
                        // The stored sample is the distance from the segment axis, i.e. the local
                        // body radius.
                        samples[row * 12 + col].Add(radial.magnitude);
                        count++;
                    }
                    // Fewer than 24 usable race vertices give no profile; shell vertices on that
                    // bone then rely on other profiled influences or stay unchanged.
                    if (count < 24)
                    {
                        continue;
                    }
                    float[] prof = new float[480];
                    bool[] filled = new bool[480];
                    for (int c = 0; c < prof.Length; c++)
                    {
                        if (samples[c] != null)
                        {
                            samples[c].Sort();
                            // Taking the 85th percentile of each bucket puts the radius near the
                            // outside of the body there without following the single furthest
                            // vertex.
                            prof[c] = sfPct(samples[c], 0.85f);
                            filled[c] = true;
                        }
                    }
                    // Grow the profile into empty cells from their filled neighbours.
                    for (int pass = 0; pass < 52; pass++)
                    {
                        bool grew = false;
                        // Working on clones means a cell filled in this pass does not feed its
                        // neighbours until the next pass, so the fill grows one ring per pass.
                        float[] nextProf = (float[])prof.Clone();
                        bool[] nextFilled = (bool[])filled.Clone();
                        for (int row = 0; row < 40; row++)
                        {
                            for (int col = 0; col < 12; col++)
                            {
                                int c = row * 12 + col;
                                if (filled[c])
                                {
                                    continue;
                                }
                                float sum = 0f;
                                int n = 0;
                                // The four neighbours are left and right with columns wrapping
                                // around the segment, and above and below without wrapping (-1
                                // marks a missing row).
                                foreach (int nbr in new[] { row * 12 + (col + 1) % 12, row * 12 + (col + 11) % 12, row > 0 ? (row - 1) * 12 + col : -1, row < 39 ? (row + 1) * 12 + col : -1 })
                                {
                                    if (nbr >= 0 && filled[nbr])
                                    {
                                        sum += prof[nbr];
                                        n++;
                                    }
                                }
                                if (n > 0)
                                {
                                    nextProf[c] = sum / n;
                                    nextFilled[c] = true;
                                    grew = true;
                                }
                            }
                        }
                        prof = nextProf;
                        filled = nextFilled;
                        if (!grew)
                        {
                            break;
                        }
                    }
                    // Since at least one cell was filled, 52 passes exceed the largest neighbour
                    // distance on the grid (39 rows plus 6 wrapped columns), so every cell is
                    // filled before smoothing.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        float[] smooth = new float[prof.Length];
                        for (int row = 0; row < 40; row++)
                        {
                            for (int col = 0; col < 12; col++)
                            {
                                int below = Mathf.Max(0, row - 1);
                                int above = Mathf.Min(39, row + 1);
                                // The 4:1:1:1:1 kernel divided by 8 keeps a constant profile
                                // unchanged; columns wrap and the first and last rows reuse
                                // themselves as missing neighbours.
                                smooth[row * 12 + col] = (4f * prof[row * 12 + col] + prof[row * 12 + (col + 1) % 12] + prof[row * 12 + (col + 11) % 12] + prof[below * 12 + col] + prof[above * 12 + col]) / 8f;
                            }
                        }
                        prof = smooth;
                    }
                    // Torso drape: the radius may shrink by at most a set amount per row.
                    if (group == 1 && RaceModel.ShellDrape > 0f)
                    {
                        // drop is the allowed radius loss per row: ShellDrape per segment length
                        // times the 0.125-length row height; e.g. 0.5 with len 0.4 gives 0.025 per
                        // row.
                        float drop = RaceModel.ShellDrape * 5f / 40f * len;
                        for (int col = 0; col < 12; col++)
                        {
                            for (int row = 1; row < 40; row++)
                            {
                                // The upward sweep and the downward sweep below only ever raise
                                // values, so after both no row sits more than drop below either
                                // neighbour and the torso hangs from its widest part.
                                prof[row * 12 + col] = Mathf.Max(prof[row * 12 + col], prof[(row - 1) * 12 + col] - drop);
                            }
                            for (int row = 38; row >= 0; row--)
                            {
                                prof[row * 12 + col] = Mathf.Max(prof[row * 12 + col], prof[(row + 1) * 12 + col] - drop);
                            }
                        }
                    }
                    hasProfile[bi] = true;
                    vanillaChild[bi] = vanillaOff;
                    raceChild[bi] = raceOff;
                    profiles[bi] = prof;
                    // The log records each profiled bone's bind-time and current segment lengths
                    // in centimetres and its sample count.
                    radialLog.Add(bone.name + " " + (vanillaOff.magnitude * 100f).ToString("0") + ">" + (len * 100f).ToString("0") + " n" + count);
                }

                int fitted = 0;
                // The radial placement uses one fixed margin from ShellMarginCm, not the
                // per-vertex marginOf.
                float margin = RaceModel.ShellMarginCm / 100f;
                for (int vi = 0; vi < sV.Length; vi++)
                {
                    if (!inTri[vi])
                    {
                        continue;
                    }
                    BoneWeight sw = sW[vi];
                    int[] idx = { sw.boneIndex0, sw.boneIndex1, sw.boneIndex2, sw.boneIndex3 };
                    float[] wt = { sw.weight0, sw.weight1, sw.weight2, sw.weight3 };
                    Matrix4x4 m = Matrix4x4.zero;
                    for (int k = 0; k < 4; k++)
                    {
                        if (wt[k] <= 0f || idx[k] >= sBoneM.Length)
                        {
                            continue;
                        }
                        Matrix4x4 bm = sBoneM[idx[k]];
                        for (int e = 0; e < 16; e++)
                        {
                            m[e] += bm[e] * wt[k];
                        }
                    }
                    // posed is the shell vertex in world space before this fit; the final offset
                    // is measured from it.
                    Vector3 posed = m.MultiplyPoint3x4(sV[vi]);
                    Vector3 sum = Vector3.zero;
                    float total = 0f;
                    // bones and weights are working copies so the hip redistribution can add a
                    // hips slot while idx and wt keep the original influences.
                    int[] bones = (int[])idx.Clone();
                    float[] weights = (float[])wt.Clone();
                    // Near the hip end of the thigh, hand weight over to the hips.
                    if (hipsIndex >= 0 && hasProfile[hipsIndex])
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            int bi = idx[k];
                            // Only influences on profiled thigh bones are redistributed;
                            // hasProfile is set only for non-null bones, so sBones[bi].name is
                            // defined.
                            if (wt[k] <= 0f || bi >= sCount || !hasProfile[bi] || !sBones[bi].name.EndsWith("UpLeg"))
                            {
                                continue;
                            }
                            // The position along the thigh is taken in the bone's bind frame, as a
                            // fraction of the bind-time segment length, matching the race-side
                            // measure in rfRedir.
                            float toHips = rfRedir(Vector3.Dot(nb[bi].MultiplyPoint3x4(sV[vi]), vanillaChild[bi].normalized) / vanillaChild[bi].magnitude);
                            if (toHips <= 0f)
                            {
                                continue;
                            }
                            // An existing hips influence is reused first; otherwise the first
                            // empty slot is claimed, and with four live influences and none on the
                            // hips nothing is moved.
                            int slot = -1;
                            for (int s = 0; s < 4; s++)
                            {
                                if (bones[s] == hipsIndex && weights[s] > 0f)
                                {
                                    slot = s;
                                    break;
                                }
                            }
                            if (slot < 0)
                            {
                                for (int s = 0; s < 4; s++)
                                {
                                    if (weights[s] <= 0f)
                                    {
                                        slot = s;
                                        bones[s] = hipsIndex;
                                        weights[s] = 0f;
                                        break;
                                    }
                                }
                            }
                            if (slot >= 0)
                            {
                                weights[slot] += wt[k] * toHips;
                                // The thigh slot keeps the rest of its original weight, so the
                                // vertex's total weight is unchanged.
                                weights[k] = wt[k] * (1f - toHips);
                            }
                        }
                    }
                    for (int k = 0; k < 4; k++)
                    {
                        int bi = bones[k];
                        // Influences below 0.0001, or on bones without a profile, add nothing and
                        // lower total.
                        if (weights[k] <= 0.0001f || bi >= sCount || !hasProfile[bi])
                        {
                            continue;
                        }
                        // The vertex is placed in the bone's bind-time cylinder coordinates (tt
                        // along, angle around) and then rebuilt at the same coordinates on the
                        // current segment.
                        Vector3 local = nb[bi].MultiplyPoint3x4(sV[vi]);
                        AxisFrame(vanillaChild[bi], out Vector3 vAxis, out Vector3 vSide0, out Vector3 vSide1);
                        float along = Vector3.Dot(local, vAxis);
                        float tt = along / vanillaChild[bi].magnitude;
                        Vector3 radial = local - vAxis * along;
                        float angle = Mathf.Atan2(Vector3.Dot(radial, vSide1), Vector3.Dot(radial, vSide0));
                        // Subtracting 0.5 shifts to cell-centre coordinates for bilinear lookup:
                        // tt = 0 gives 15.5, halfway between rows 15 and 16.
                        float rowF = Mathf.Clamp((tt + 2f) / 5f * 40f - 0.5f, 0f, 39f);
                        float colF = (angle + Mathf.PI) / (2f * Mathf.PI) * 12f - 0.5f;
                        // An angle just above -pi gives a slightly negative colF; adding 12 wraps
                        // it to the last column so the lookup blends columns 11 and 0.
                        if (colF < 0f)
                        {
                            colF += 12f;
                        }
                        int r0 = (int)rowF;
                        int r1 = Mathf.Min(39, r0 + 1);
                        // The modulo and c1 wrap keep every column index in 0..11, so angle pi
                        // blends column 11 with column 0.
                        int c0 = (int)colF % 12;
                        int c1 = (c0 + 1) % 12;
                        float fr = rowF - r0;
                        float fc = colF - (int)colF;
                        float[] prof = profiles[bi];
                        // Bilinear interpolation: first across columns with fc within each of the
                        // two rows, then between the rows with fr.
                        float radius = Mathf.Lerp(Mathf.Lerp(prof[r0 * 12 + c0], prof[r0 * 12 + c1], fc), Mathf.Lerp(prof[r1 * 12 + c0], prof[r1 * 12 + c1], fc), fr)
                            + margin / Mathf.Max(0.01f, sBones[bi].lossyScale.x);
                        AxisFrame(raceChild[bi], out Vector3 rAxis, out Vector3 rSide0, out Vector3 rSide1);
                        // The new point keeps the vertex's fraction along the segment but uses the
                        // current segment length and direction, and the profiled radius plus
                        // margin.
                        Vector3 placed = rAxis * (tt * raceChild[bi].magnitude) + (rSide0 * Mathf.Cos(angle) + rSide1 * Mathf.Sin(angle)) * radius;
                        sum += weights[k] * sBones[bi].localToWorldMatrix.MultiplyPoint3x4(placed);
                        total += weights[k];
                    }
                    // When less than half the vertex's weight sits on profiled bones the vertex
                    // stays as it was.
                    if (total < 0.5f)
                    {
                        continue;
                    }
                    // The unprofiled share (1 - total) keeps its posed position; e.g. total 0.8
                    // takes 80 % from the placed points and 20 % from posed. The world delta is
                    // carried back to bind space as a direction through m.inverse.
                    sV[vi] += m.inverse.MultiplyVector(sum + (1f - total) * posed - posed);
                    fitted++;
                }
                // LastSegFit is shared with the segment fit; whichever mode ran last writes it.
                RaceModel.LastSegFit = "radial fit: " + fitted + " verts; vanilla>race bone cm: " + string.Join("; ", radialLog.ToArray());
                Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastSegFit);
            }
            else if (label == "shell" && RaceModel.SegFit)
            {
                // Segment fit: per bone, scale and shift the shell's cross-section to the race body's.
                int sCount = sBones.Length;
                // The segment fit builds its cross-section frames from the player's forward, right
                // and up axes.
                Vector3 fwd = transform.forward;
                Vector3 right = transform.right;
                bool[] fit = new bool[sCount];
                Vector3[] origin = new Vector3[sCount];
                Vector3[] axisA = new Vector3[sCount];
                Vector3[] axisB = new Vector3[sCount];
                Vector2[] shellMid = new Vector2[sCount];
                Vector2[] raceMid = new Vector2[sCount];
                Vector2[] scale = new Vector2[sCount];
                Dictionary<string, List<int>> raceByGroup = new Dictionary<string, List<int>>();
                Dictionary<string, List<int>> shellByGroup = new Dictionary<string, List<int>>();
                // Race vertices are grouped by the body group of their primary bone only.
                for (int vi = 0; vi < wposB.Length; vi++)
                {
                    int bi = bW[vi].boneIndex0;
                    Transform bone = bi < bBones.Length ? bBones[bi] : null;
                    if (bone == null)
                    {
                        continue;
                    }
                    string grp = sfGroup(bone.name);
                    if (grp == null)
                    {
                        continue;
                    }
                    if (!raceByGroup.TryGetValue(grp, out List<int> list))
                    {
                        raceByGroup[grp] = list = new List<int>();
                    }
                    list.Add(vi);
                }
                // posed and skin are computed once from the unmodified shell, and the final
                // offsets are measured against them.
                Vector3[] posed = new Vector3[sV.Length];
                Matrix4x4[] skin = new Matrix4x4[sV.Length];
                List<int>[] byBone = new List<int>[sCount];
                for (int vi = 0; vi < sV.Length; vi++)
                {
                    BoneWeight sw = sW[vi];
                    Matrix4x4 m = Matrix4x4.zero;
                    int[] idx = { sw.boneIndex0, sw.boneIndex1, sw.boneIndex2, sw.boneIndex3 };
                    float[] wt = { sw.weight0, sw.weight1, sw.weight2, sw.weight3 };
                    for (int k = 0; k < 4; k++)
                    {
                        if (wt[k] <= 0f || idx[k] >= sBoneM.Length)
                        {
                            continue;
                        }
                        Matrix4x4 bm = sBoneM[idx[k]];
                        for (int e = 0; e < 16; e++)
                        {
                            m[e] += bm[e] * wt[k];
                        }
                    }
                    skin[vi] = m;
                    posed[vi] = m.MultiplyPoint3x4(sV[vi]);
                    // A shell vertex joins byBone and a shell group only through its primary
                    // influence, while its later offset blends all fitted influences.
                    if (idx[0] < sCount && sBones[idx[0]] != null)
                    {
                        if (byBone[idx[0]] == null)
                        {
                            byBone[idx[0]] = new List<int>();
                        }
                        byBone[idx[0]].Add(vi);
                        string grp = sfGroup(sBones[idx[0]].name);
                        if (grp != null)
                        {
                            if (!shellByGroup.TryGetValue(grp, out List<int> list))
                            {
                                shellByGroup[grp] = list = new List<int>();
                            }
                            list.Add(vi);
                        }
                    }
                }
                for (int bi = 0; bi < sCount; bi++)
                {
                    Transform bone = sBones[bi];
                    // A bone needs at least 12 primary vertices to give a stable height band.
                    if (bone == null || byBone[bi] == null || byBone[bi].Count < 12)
                    {
                        continue;
                    }
                    string grp = sfGroup(bone.name);
                    if (grp == null)
                    {
                        continue;
                    }
                    bool torso = grp == "torso";
                    // The race group needs at least 12 vertices; the shell group exists whenever
                    // byBone does, since both are filled together.
                    if (!raceByGroup.TryGetValue(grp, out List<int> raceVerts) || raceVerts.Count < 12 || !shellByGroup.TryGetValue(grp, out List<int> shellVerts))
                    {
                        continue;
                    }
                    // The torso is measured along the player's up axis; a limb is measured along
                    // the line to its first child that is also a shell bone.
                    Vector3 axis = up;
                    if (!torso)
                    {
                        Transform child = null;
                        for (int c = 0; c < bone.childCount; c++)
                        {
                            Transform candidate = bone.GetChild(c);
                            if (Array.IndexOf(sBones, candidate) >= 0)
                            {
                                child = candidate;
                                break;
                            }
                        }
                        if (child == null)
                        {
                            continue;
                        }
                        // A child sitting on the bone gives no direction, so that bone is skipped.
                        if ((child.position - bone.position).sqrMagnitude < 1e-06f)
                        {
                            continue;
                        }
                        axis = (child.position - bone.position).normalized;
                    }
                    // a is the player's forward flattened onto the plane across the axis; when the
                    // axis is close to forward (length below 0.3), right is used instead so a is
                    // not degenerate.
                    Vector3 a = fwd - axis * Vector3.Dot(fwd, axis);
                    if (a.magnitude < 0.3f)
                    {
                        a = right - axis * Vector3.Dot(right, axis);
                    }
                    a.Normalize();
                    // bAxis completes the cross-section frame perpendicular to both the axis and
                    // a.
                    Vector3 bAxis = Vector3.Cross(axis, a).normalized;
                    Vector3 o = bone.position;
                    List<float> heights = new List<float>();
                    foreach (int vi in byBone[bi])
                    {
                        heights.Add(Vector3.Dot(posed[vi] - o, axis));
                    }
                    heights.Sort();
                    // The 15th to 85th percentile band of this bone's own vertices along the axis
                    // selects the slice of the group that is compared.
                    float lo = sfPct(heights, 0.15f);
                    float hi = sfPct(heights, 0.85f);
                    List<float> sa = new List<float>();
                    List<float> sb = new List<float>();
                    List<float> ra = new List<float>();
                    List<float> rb = new List<float>();
                    foreach (int vi in shellVerts)
                    {
                        Vector3 d = posed[vi] - o;
                        float h = Vector3.Dot(d, axis);
                        // Both shell and race vertices are taken from the whole group but only
                        // inside this bone's height band, measured from the same origin.
                        if (h < lo || h > hi)
                        {
                            continue;
                        }
                        sa.Add(Vector3.Dot(d, a));
                        sb.Add(Vector3.Dot(d, bAxis));
                    }
                    foreach (int vi in raceVerts)
                    {
                        Vector3 d = wposB[vi] - o;
                        float h = Vector3.Dot(d, axis);
                        if (h < lo || h > hi)
                        {
                            continue;
                        }
                        ra.Add(Vector3.Dot(d, a));
                        rb.Add(Vector3.Dot(d, bAxis));
                    }
                    if (sa.Count < 8 || ra.Count < 8)
                    {
                        continue;
                    }
                    sa.Sort();
                    sb.Sort();
                    ra.Sort();
                    rb.Sort();
                    // The 8th and 92nd percentiles give extents that ignore a few stray vertices
                    // on each side.
                    float sa0 = sfPct(sa, 0.08f);
                    float sa1 = sfPct(sa, 0.92f);
                    float sb0 = sfPct(sb, 0.08f);
                    float sb1 = sfPct(sb, 0.92f);
                    float ra0 = sfPct(ra, 0.08f);
                    float ra1 = sfPct(ra, 0.92f);
                    float rb0 = sfPct(rb, 0.08f);
                    float rb1 = sfPct(rb, 0.92f);
                    // A shell extent under 1 cm would blow up the scale ratio, so that bone is not
                    // fitted; the race extent has no such floor.
                    if (sa1 - sa0 < 0.01f || sb1 - sb0 < 0.01f)
                    {
                        continue;
                    }
                    fit[bi] = true;
                    origin[bi] = o;
                    axisA[bi] = a;
                    axisB[bi] = bAxis;
                    shellMid[bi] = new Vector2((sa0 + sa1) * 0.5f, (sb0 + sb1) * 0.5f);
                    raceMid[bi] = new Vector2((ra0 + ra1) * 0.5f, (rb0 + rb1) * 0.5f);
                    // The scale is race extent over shell extent per axis; e.g. a shell width of
                    // 0.20 and race width of 0.16 give 0.8.
                    scale[bi] = new Vector2((ra1 - ra0) / (sa1 - sa0), (rb1 - rb0) / (sb1 - sb0));
                }

                // Left and right share one mirrored fit; centre bones do not shift sideways.
                List<string> fitLog = new List<string>();
                for (int bi = 0; bi < sCount; bi++)
                {
                    if (!fit[bi])
                    {
                        continue;
                    }
                    string name = sBones[bi].name;
                    Vector2 shift = raceMid[bi] - shellMid[bi];
                    // Names beginning "Left" pull in the matching "Right" bone so both sides end
                    // with one mean scale and mirrored shifts.
                    if (name.StartsWith("Left"))
                    {
                        int mirror = Array.FindIndex(sBones, x => x != null && x.name == "Right" + name.Substring(4));
                        if (mirror >= 0 && fit[mirror])
                        {
                            Vector2 mirrorShift = raceMid[mirror] - shellMid[mirror];
                            Vector2 meanScale = (scale[bi] + scale[mirror]) * 0.5f;
                            float sx = (shift.x + mirrorShift.x) * 0.5f;
                            // The b shift is averaged with the mirror's sign flipped, and the
                            // mirror receives the negated value, so its b offset mirrors this
                            // side's.
                            float sy = (shift.y - mirrorShift.y) * 0.5f;
                            scale[bi] = scale[mirror] = meanScale;
                            shift = new Vector2(sx, sy);
                            // Writing raceMid[mirror] here means the Right bone's own iteration
                            // reads the shared shift; if the Right bone comes first in the array
                            // it uses its own values then, and this write comes later.
                            raceMid[mirror] = shellMid[mirror] + new Vector2(sx, -sy);
                        }
                    }
                    else if (!name.StartsWith("Right"))
                    {
                        // Bones with neither prefix have no mirror partner.
                        shift.y = 0f;
                    }
                    else
                    {
                        int mirror = Array.FindIndex(sBones, x => x != null && x.name == "Left" + name.Substring(5));
                        if (mirror >= 0 && fit[mirror])
                        {
                            shift = raceMid[bi] - shellMid[bi];
                        }
                    }
                    float maxShift = RaceModel.SegFitShiftMax;
                    // Each shift component is clamped to ±SegFitShiftMax, in metres like the mids.
                    shift = new Vector2(Mathf.Clamp(shift.x, -maxShift, maxShift), Mathf.Clamp(shift.y, -maxShift, maxShift));
                    raceMid[bi] = shellMid[bi] + shift;
                    // Scales are multiplied by SegFitPad and then clamped; e.g. 0.8 with a pad of
                    // 1.05 becomes 0.84 before the limits.
                    scale[bi] = new Vector2(
                        Mathf.Clamp(scale[bi].x * RaceModel.SegFitPad, RaceModel.SegFitMin, RaceModel.SegFitMax),
                        Mathf.Clamp(scale[bi].y * RaceModel.SegFitPad, RaceModel.SegFitMin, RaceModel.SegFitMax));
                }

                // Smooth the spine chain, and give the neck the top spine bone's fit.
                List<int> spine = new List<int>();
                // The list keeps chain order from hips upward and includes only fitted bones, so
                // neighbours in it may skip an unfitted bone.
                foreach (string spineName in new[] { "Hips", "Spine", "Spine1", "Spine2" })
                {
                    int si = Array.FindIndex(sBones, x => x != null && x.name == spineName);
                    if (si >= 0 && fit[si])
                    {
                        spine.Add(si);
                    }
                }
                // Smoothing runs only with at least three fitted spine bones.
                for (int pass = 0; pass < 2 && spine.Count > 2; pass++)
                {
                    Vector2[] smoothScale = new Vector2[spine.Count];
                    Vector2[] smoothShift = new Vector2[spine.Count];
                    for (int k = 0; k < spine.Count; k++)
                    {
                        int p0 = spine[Mathf.Max(0, k - 1)];
                        int p1 = spine[k];
                        int p2 = spine[Mathf.Min(spine.Count - 1, k + 1)];
                        // A 1-2-1 kernel over the chain; at the ends the bone counts as its own
                        // neighbour, and shifts are smoothed as raceMid minus shellMid.
                        smoothScale[k] = (scale[p0] + 2f * scale[p1] + scale[p2]) * 0.25f;
                        smoothShift[k] = (raceMid[p0] - shellMid[p0] + 2f * (raceMid[p1] - shellMid[p1]) + (raceMid[p2] - shellMid[p2])) * 0.25f;
                    }
                    for (int k = 0; k < spine.Count; k++)
                    {
                        scale[spine[k]] = smoothScale[k];
                        raceMid[spine[k]] = shellMid[spine[k]] + smoothShift[k];
                    }
                }
                int neck = Array.FindIndex(sBones, x => x != null && x.name == "Neck");
                if (neck >= 0 && fit[neck] && spine.Count > 0)
                {
                    int top = spine[spine.Count - 1];
                    scale[neck] = scale[top];
                    // The neck takes the top fitted spine bone's scale and shift, applied about
                    // its own shell mid.
                    raceMid[neck] = shellMid[neck] + (raceMid[top] - shellMid[top]);
                }
                for (int bi = 0; bi < sCount; bi++)
                {
                    if (fit[bi])
                    {
                        fitLog.Add(sBones[bi].name + " x" + scale[bi].x.ToString("0.00") + "/" + scale[bi].y.ToString("0.00") +
                            " shift " + ((raceMid[bi].x - shellMid[bi].x) * 100f).ToString("0.0") + "/" + ((raceMid[bi].y - shellMid[bi].y) * 100f).ToString("0.0"));
                    }
                }

                int moved = 0;
                // Foot and toe vertices, and vertices outside triangles, are excluded through
                // inTri.
                for (int vi = 0; vi < sV.Length; vi++)
                {
                    if (!inTri[vi])
                    {
                        continue;
                    }
                    BoneWeight sw = sW[vi];
                    int[] idx = { sw.boneIndex0, sw.boneIndex1, sw.boneIndex2, sw.boneIndex3 };
                    float[] wt = { sw.weight0, sw.weight1, sw.weight2, sw.weight3 };
                    Vector3 offset = Vector3.zero;
                    bool any = false;
                    for (int k = 0; k < 4; k++)
                    {
                        int bi = idx[k];
                        if (wt[k] <= 0f || bi >= sCount || !fit[bi])
                        {
                            continue;
                        }
                        any = true;
                        // Each fitted influence maps the vertex's cross-section coordinates into
                        // the race fit; the component along the bone axis is left unchanged.
                        Vector3 d = posed[vi] - origin[bi];
                        float da = Vector3.Dot(d, axisA[bi]);
                        float db = Vector3.Dot(d, axisB[bi]);
                        // Along a: raceMid.x + (da - shellMid.x) * scale.x - da. With shellMid
                        // 0.02, raceMid 0.01, scale 0.8 and da 0.10 the new value is 0.074, an
                        // offset of -0.026 weighted by this influence.
                        offset += wt[k] * ((raceMid[bi].x + (da - shellMid[bi].x) * scale[bi].x - da) * axisA[bi] +
                            (raceMid[bi].y + (db - shellMid[bi].y) * scale[bi].y - db) * axisB[bi]);
                    }
                    if (any)
                    {
                        // Unfitted influences add no offset, so their share of the vertex stays
                        // where it was; the world offset goes back into bind space through this
                        // vertex's skin inverse.
                        sV[vi] += skin[vi].inverse.MultiplyVector(offset);
                        moved++;
                    }
                }
                RaceModel.LastSegFit = "seg fit: " + moved + " verts; " + string.Join("; ", fitLog.ToArray());
                Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastSegFit);
            }

            // Push shell verts that sit inside the race body (or off their target) out along the
            // nearest outward-facing body normal.
            Dictionary<string, int> regions = new Dictionary<string, int>();
            // pieceCentre and the y range describe the shell in world space for the summary only.
            Vector3 pieceCentre = Vector3.zero;
            float pieceMinY = float.MaxValue;
            float pieceMaxY = float.MinValue;
            // The "shell" label runs the push only when ShellPush is set, and any other label
            // always does; three passes let a vertex moved in one pass be checked against its new
            // nearest body vertex.
            for (int pass = 0; pass < (label != "shell" || RaceModel.ShellPush ? 3 : 0); pass++)
            {
                for (int vi = 0; vi < sV.Length; vi++)
                {
                    if (!inTri[vi])
                    {
                        continue;
                    }
                    // The margin in metres comes from triangle size; the boot-top taper below may
                    // lower it.
                    float margin = marginOf(vi);
                    BoneWeight sw = sW[vi];
                    Matrix4x4 m = Matrix4x4.zero;
                    int[] idx = { sw.boneIndex0, sw.boneIndex1, sw.boneIndex2, sw.boneIndex3 };
                    float[] wt = { sw.weight0, sw.weight1, sw.weight2, sw.weight3 };
                    // The vertex is re-skinned every pass because earlier fits and passes have
                    // changed sV.
                    for (int k = 0; k < 4; k++)
                    {
                        if (wt[k] <= 0f || idx[k] >= sBoneM.Length)
                        {
                            continue;
                        }
                        Matrix4x4 bm = sBoneM[idx[k]];
                        for (int e = 0; e < 16; e++)
                        {
                            m[e] += bm[e] * wt[k];
                        }
                    }
                    Vector3 pos = m.MultiplyPoint3x4(sV[vi]);
                    // Without usable normals nrm is zero, and the facing test in the search below
                    // is then skipped.
                    Vector3 nrm = sN == null || sN.Length != sV.Length ? Vector3.zero : m.MultiplyVector(sN[vi]).normalized;
                    // Statistics are collected only in the first pass so each vertex counts once.
                    if (pass == 0)
                    {
                        pieceCentre += pos;
                        pieceMinY = Mathf.Min(pieceMinY, pos.y);
                        pieceMaxY = Mathf.Max(pieceMaxY, pos.y);
                    }
                    // Boot tops: shin verts near the foot taper down to the smallest margin.
                    if (label == "shell" && RaceModel.BootFit && RaceModel.BootHemTaper > 0f)
                    {
                        // A lower-leg vertex is one whose primary bone ends with "Leg" but does
                        // not contain "Up"; its side picks the matching foot.
                        Transform bone = idx[0] < sBones.Length ? sBones[idx[0]] : null;
                        if (bone != null && bone.name.EndsWith("Leg") && !bone.name.Contains("Up"))
                        {
                            Transform foot = bone.name.StartsWith("Left") ? leftFoot : rightFoot;
                            if (foot != null)
                            {
                                // The margin rises from mcm at foot height to mmax at BootHemTaper
                                // above the foot; e.g. taper 0.1, 0.05 above the foot, mcm 0.5 and
                                // mmax 2 give 1.25 cm. Min keeps the smaller of this and the
                                // triangle margin.
                                margin = Mathf.Min(margin, Mathf.Lerp(mcm, mmax, Mathf.Clamp01(Vector3.Dot(pos - foot.position, up) / RaceModel.BootHemTaper)) / 100f);
                            }
                        }
                    }
                    Vector3Int c = cellOf(pos);
                    int best = -1;
                    // Starting at reach squared means only race vertices closer than reach can be
                    // chosen.
                    float bestSq = reach * reach;
                    for (int dx = -cells; dx <= cells; dx++)
                    {
                        for (int dy = -cells; dy <= cells; dy++)
                        {
                            for (int dz = -cells; dz <= cells; dz++)
                            {
                                if (!grid.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out List<int> list))
                                {
                                    continue;
                                }
                                foreach (int ri in list)
                                {
                                    float dSq = (wposB[ri] - pos).sqrMagnitude;
                                    // A candidate must face the same way as the shell vertex's
                                    // normal, so a race vertex whose normal points away, as on the
                                    // far side of a thin limb, is passed over.
                                    if (dSq < bestSq && (nrm == Vector3.zero || Vector3.Dot(nrm, wnB[ri]) > 0f))
                                    {
                                        bestSq = dSq;
                                        best = ri;
                                    }
                                }
                            }
                        }
                    }
                    // A vertex with no body vertex in reach is left where it is.
                    if (best < 0)
                    {
                        continue;
                    }
                    if (pass == 0)
                    {
                        near++;
                    }
                    // height is the signed distance of the shell vertex above the chosen body
                    // vertex along its normal; negative means it lies inside the body.
                    float height = Vector3.Dot(pos - wposB[best], wnB[best]);
                    // A NaN entry, or a vertex past the end of target, means no target for that
                    // vertex.
                    bool hasTarget = target != null && vi < target.Length && !float.IsNaN(target[vi]);
                    float goal = hasTarget ? Mathf.Max(target[vi], margin) : margin;
                    // Without a target only vertices below the margin are pushed, never pulled in;
                    // with a target the vertex is moved either way until it lies within 1 mm of
                    // the goal, which is never below the margin.
                    if (hasTarget ? Mathf.Abs(height - goal) < 0.001f : height >= margin)
                    {
                        continue;
                    }
                    // E.g. height -0.01 and margin 0.015 give a push of 0.025 along the body
                    // normal.
                    Vector3 push = wnB[best] * (goal - height);
                    // The push is a world-space direction, so MultiplyVector of the inverse skin
                    // matrix turns it into a bind-space offset without translation.
                    sV[vi] += m.inverse.MultiplyVector(push);
                    pushed++;
                    largest = Mathf.Max(largest, push.magnitude);
                    if (pass == 0)
                    {
                        Transform owner = idx[0] < sBones.Length ? sBones[idx[0]] : null;
                        // Regions are named by GfRegion from the primary bone; an unnamed region
                        // or missing bone counts as "other".
                        string region = owner != null ? RaceModel.GfRegion(owner.name) ?? "other" : "other";
                        regions[region] = (regions.TryGetValue(region, out int seen) ? seen : 0) + 1;
                    }
                }
            }

            // Boot fit: scale each foot's shell to the race foot, in a frame along the foot's long axis.
            if (label == "shell" && RaceModel.BootFit && bootKept > 0)
            {
                List<string> bootLog = new List<string>();
                // The boot frame starts from the player's axes; only the yaw around up is taken
                // from the race foot's shape.
                Vector3 bRight = transform.right;
                Vector3 footUp = transform.up;
                Vector3 bFwd = transform.forward;
                foreach (string side in new[] { "Left", "Right" })
                {
                    Transform foot = Array.Find(sBones, x => x != null && x.name == side + "Foot");
                    if (foot == null)
                    {
                        continue;
                    }
                    Vector3 pivot = foot.position;
                    List<int> shellIdx = new List<int>();
                    List<Vector3> shellPos = new List<Vector3>();
                    List<Matrix4x4> shellSkin = new List<Matrix4x4>();
                    // Shell foot vertices are chosen by primary bone name alone, including ones
                    // outside any triangle, so the whole boot is moved together.
                    for (int vi = 0; vi < sV.Length; vi++)
                    {
                        BoneWeight sw = sW[vi];
                        Transform bone = sw.boneIndex0 < sBones.Length ? sBones[sw.boneIndex0] : null;
                        if (bone == null || !bone.name.StartsWith(side))
                        {
                            continue;
                        }
                        if (!bone.name.Contains("Foot") && !bone.name.Contains("Toe"))
                        {
                            continue;
                        }
                        Matrix4x4 m = Matrix4x4.zero;
                        int[] idx = { sw.boneIndex0, sw.boneIndex1, sw.boneIndex2, sw.boneIndex3 };
                        float[] wt = { sw.weight0, sw.weight1, sw.weight2, sw.weight3 };
                        for (int k = 0; k < 4; k++)
                        {
                            if (wt[k] <= 0f || idx[k] >= sBoneM.Length)
                            {
                                continue;
                            }
                            Matrix4x4 bm = sBoneM[idx[k]];
                            for (int e = 0; e < 16; e++)
                            {
                                m[e] += bm[e] * wt[k];
                            }
                        }
                        shellIdx.Add(vi);
                        shellPos.Add(m.MultiplyPoint3x4(sV[vi]));
                        shellSkin.Add(m);
                    }
                    List<Vector3> racePos = new List<Vector3>();
                    for (int ri = 0; ri < wposB.Length; ri++)
                    {
                        // Race foot vertices use the same name test on the race bones and their
                        // already skinned world positions.
                        int bi = bW[ri].boneIndex0;
                        Transform bone = bi < bBones.Length ? bBones[bi] : null;
                        if (bone != null && bone.name.StartsWith(side) && (bone.name.Contains("Foot") || bone.name.Contains("Toe")))
                        {
                            racePos.Add(wposB[ri]);
                        }
                    }
                    // With fewer than 8 vertices on either side the foot is logged as unmeasured
                    // and left alone.
                    if (shellIdx.Count < 8 || racePos.Count < 8)
                    {
                        bootLog.Add(side + " unmeasured (" + shellIdx.Count + "/" + racePos.Count + ")");
                        continue;
                    }

                    // Foot yaw from the principal axis of the race foot's footprint.
                    float meanX = 0f;
                    float meanZ = 0f;
                    foreach (Vector3 p in racePos)
                    {
                        // Race foot vertices are projected onto the player's right and forward
                        // axes around the shell foot bone, giving a 2D footprint.
                        meanX += Vector3.Dot(p - pivot, bRight);
                        meanZ += Vector3.Dot(p - pivot, bFwd);
                    }
                    meanX /= racePos.Count;
                    meanZ /= racePos.Count;
                    float sxx = 0f;
                    float szz = 0f;
                    float sxz = 0f;
                    foreach (Vector3 p in racePos)
                    {
                        float px = Vector3.Dot(p - pivot, bRight) - meanX;
                        float pz = Vector3.Dot(p - pivot, bFwd) - meanZ;
                        sxx += px * px;
                        szz += pz * pz;
                        sxz += px * pz;
                    }
                    // Half of atan2(2 sxz, sxx - szz) is the angle of the footprint's principal
                    // axis from right: a foot spread along forward has sxz near 0 and sxx < szz,
                    // giving atan2(0, negative) = pi, yaw pi/2, and footZ along forward.
                    float yaw = 0.5f * Mathf.Atan2(2f * sxz, sxx - szz);
                    Vector3 footZ = (bRight * Mathf.Cos(yaw) + bFwd * Mathf.Sin(yaw)).normalized;
                    // footX is perpendicular to the long axis in the horizontal plane, so (footX,
                    // footUp, footZ) is the boot's width, height and length frame.
                    Vector3 footX = Vector3.Cross(footUp, footZ).normalized;
                    // FootBounds yields per-axis minima and maxima about the pivot: x along footX,
                    // y along footUp and z along footZ, as the ratios below read them.
                    FootBounds(shellPos, pivot, footX, footUp, footZ, out Vector3 vMin, out Vector3 vMax);
                    FootBounds(racePos, pivot, footX, footUp, footZ, out Vector3 rMin, out Vector3 rMax);
                    // Width and length ratios are race extent over shell extent times BootFitPad,
                    // then clamped by ClampBootFit; e.g. 9 cm over 10 cm with pad 1.05 gives 0.945
                    // before clamping.
                    float wide = ClampBootFit((rMax.x - rMin.x) / Mathf.Max(0.01f, vMax.x - vMin.x) * RaceModel.BootFitPad);
                    float lng = ClampBootFit((rMax.z - rMin.z) / Mathf.Max(0.01f, vMax.z - vMin.z) * RaceModel.BootFitPad);
                    // deep compares how far each foot reaches below the pivot, with no pad; the
                    // 0.01 floors keep a flat or tiny shell from dividing by zero.
                    float deep = ClampBootFit(-rMin.y / Mathf.Max(0.01f, -vMin.y));

                    // Boot top and the trouser hem above it, to join the two.
                    List<Vector3> legHem = new List<Vector3>();
                    List<Vector3> bootTop = new List<Vector3>();
                    for (int k = 0; k < shellIdx.Count; k++)
                    {
                        // The boot top is the shell foot vertices within 2.5 cm of the shell
                        // foot's highest point.
                        if (Vector3.Dot(shellPos[k] - pivot, footUp) > vMax.y - 0.025f)
                        {
                            bootTop.Add(shellPos[k]);
                        }
                    }
                    for (int vi = 0; vi < sV.Length; vi++)
                    {
                        BoneWeight sw = sW[vi];
                        Transform bone = sw.boneIndex0 < sBones.Length ? sBones[sw.boneIndex0] : null;
                        // The hem comes from the same side's lower-leg vertices, of any triangle
                        // state, lying below 3.5 cm above the boot top.
                        if (bone == null || !bone.name.StartsWith(side) || !bone.name.EndsWith("Leg") || bone.name.Contains("Up"))
                        {
                            continue;
                        }
                        Matrix4x4 m = Matrix4x4.zero;
                        int[] idx = { sw.boneIndex0, sw.boneIndex1, sw.boneIndex2, sw.boneIndex3 };
                        float[] wt = { sw.weight0, sw.weight1, sw.weight2, sw.weight3 };
                        for (int k = 0; k < 4; k++)
                        {
                            if (wt[k] <= 0f || idx[k] >= sBoneM.Length)
                            {
                                continue;
                            }
                            Matrix4x4 bm = sBoneM[idx[k]];
                            for (int e = 0; e < 16; e++)
                            {
                                m[e] += bm[e] * wt[k];
                            }
                        }
                        Vector3 p = m.MultiplyPoint3x4(sV[vi]);
                        if (Vector3.Dot(p - pivot, footUp) < vMax.y + 0.035f)
                        {
                            legHem.Add(p);
                        }
                    }
                    // The join needs BootFitJoin and at least six hem and six boot-top vertices;
                    // otherwise the top uses the foot ratios.
                    bool join = RaceModel.BootFitJoin && legHem.Count >= 6 && bootTop.Count >= 6;
                    Vector3 hemMin = rMin;
                    Vector3 hemMax = rMax;
                    Vector3 topMin = vMin;
                    Vector3 topMax = vMax;
                    if (join)
                    {
                        FootBounds(legHem, pivot, footX, footUp, footZ, out hemMin, out hemMax);
                        FootBounds(bootTop, pivot, footX, footUp, footZ, out topMin, out topMax);
                    }
                    // With the join, the boot top is scaled so its width and length match the hem
                    // above it.
                    float topWide = join ? ClampBootFit((hemMax.x - hemMin.x) / Mathf.Max(0.01f, topMax.x - topMin.x)) : wide;
                    float topLong = join ? ClampBootFit((hemMax.z - hemMin.z) / Mathf.Max(0.01f, topMax.z - topMin.z)) : lng;
                    float hemCx = (hemMin.x + hemMax.x) * 0.5f;
                    float hemCz = (hemMin.z + hemMax.z) * 0.5f;
                    float topCx = (topMin.x + topMax.x) * 0.5f;
                    float topCz = (topMin.z + topMax.z) * 0.5f;
                    float vCx = (vMin.x + vMax.x) * 0.5f;
                    float vCz = (vMin.z + vMax.z) * 0.5f;
                    float rCx = (rMin.x + rMax.x) * 0.5f;
                    float rCz = (rMin.z + rMax.z) * 0.5f;
                    // Without recentring all four centres are zero, so the boot is scaled about
                    // the foot bone's axis instead of moved between bounding-box centres.
                    if (!RaceModel.BootFitRecentre)
                    {
                        vCx = vCz = rCx = rCz = 0f;
                    }
                    for (int k = 0; k < shellIdx.Count; k++)
                    {
                        Vector3 d = shellPos[k] - pivot;
                        float lx = Vector3.Dot(d, footX);
                        float ly = Vector3.Dot(d, footUp);
                        float lz = Vector3.Dot(d, footZ);
                        // toHem rises smoothly from 0 at vMin.y times BootFitWrapTop to 1 at the
                        // boot top; InverseLerp clamps, so the sole follows the foot fit and the
                        // top follows the hem.
                        float toHem = join ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(vMin.y * RaceModel.BootFitWrapTop, vMax.y, ly)) : 0f;
                        // Each horizontal coordinate is mapped relative to a centre and scaled:
                        // against the race foot at the bottom and against the hem at the top,
                        // blended by toHem.
                        float nx = Mathf.Lerp(rCx + (lx - vCx) * wide, hemCx + (lx - topCx) * topWide, toHem);
                        float nz = Mathf.Lerp(rCz + (lz - vCz) * lng, hemCz + (lz - topCz) * topLong, toHem);
                        // Only the part below the pivot is stretched by deep; everything above
                        // keeps its height.
                        float ny = ly < 0f ? ly * deep : ly;
                        if (!join && RaceModel.BootTopTuck > 0f)
                        {
                            // Without a join the upper boot is tucked: from vMin.y times
                            // BootTuckLow up to pivot height it blends towards plain scaling about
                            // the pivot with factors capped at 1, so the top is never widened.
                            float tuck = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(vMin.y * RaceModel.BootTuckLow, 0f, ly));
                            nx = Mathf.Lerp(nx, lx * Mathf.Min(wide, 1f), tuck);
                            nz = Mathf.Lerp(nz, lz * Mathf.Min(lng, 1f), tuck);
                        }
                        Vector3 placed = pivot + footX * nx + footUp * ny + footZ * nz;
                        // Moves the vertex to its new world position, converting the world delta
                        // back to bind space with the skin matrix stored when it was gathered.
                        sV[shellIdx[k]] += shellSkin[k].inverse.MultiplyVector(placed - shellPos[k]);
                    }
                    // The log gives each side's ratios with race and vanilla sizes in centimetres,
                    // the top ratios, whether a hem was found and the vertex count.
                    bootLog.Add(side + " x" + wide.ToString("0.00") +
                        " wide (race " + ((rMax.x - rMin.x) * 100f).ToString("0") + " / vanilla " + ((vMax.x - vMin.x) * 100f).ToString("0") +
                        " cm), x" + lng.ToString("0.00") +
                        " long (" + ((rMax.z - rMin.z) * 100f).ToString("0") + " / " + ((vMax.z - vMin.z) * 100f).ToString("0") +
                        "), x" + deep.ToString("0.00") +
                        " deep (" + (-rMin.y * 100f).ToString("0") + " / " + (-vMin.y * 100f).ToString("0") +
                        "), top x" + topWide.ToString("0.00") + "/" + topLong.ToString("0.00") +
                        (join ? "" : " (no hem)") + ", " + shellIdx.Count + " verts");
                }
                RaceModel.LastBootFit = "boot fit: " + string.Join("; ", bootLog);
                Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastBootFit);
            }

            // Assigning the array is the only point where the clone's vertices change; bounds are
            // rebuilt so culling sees the new shape.
            clone.vertices = sV;
            clone.RecalculateBounds();
            // pieceCentre was summed over all triangle vertices in the first push pass and is
            // divided by the count that found a body vertex; when no pushes ran both stay at zero.
            if (near > 0)
            {
                pieceCentre /= near;
            }
            // Regions are listed from most to fewest pushes.
            string regionList = string.Join(", ", regions.OrderByDescending(x => x.Value).Select(x => x.Key + " " + x.Value));
            string summary = label + " wrap: " + near + "/" + sV.Length +
                " vertices near the race body within " + (reach * 100f).ToString("0") +
                " cm (piece centre " + pieceCentre.ToString("0.00") + " y " + pieceMinY.ToString("0.00") + ".." + pieceMaxY.ToString("0.00") +
                ", race centre " + cB.ToString("0.00") + " y " + minY.ToString("0.00") + ".." + maxY.ToString("0.00") +
                ", player " + transform.position.ToString("0.00") + "), " + pushed +
                " pushes out to " + mcm.ToString("0.0") + ".." + mmax.ToString("0.0") +
                " cm by triangle size (largest " + (largest * 100f).ToString("0.0") + " cm): " + regionList +
                (bootKept > 0 ? "; " + bootKept + " foot/toe shell vertices kept at vanilla shape (boot)" : "");
            // The summary goes to LastWrap for the "shell" label and to LastCapeWrap for any other
            // label, and is also returned.
            if (label == "shell")
            {
                RaceModel.LastWrap = summary;
            }
            else
            {
                RaceModel.LastCapeWrap = summary;
            }
            return summary;
        }
    }
}
