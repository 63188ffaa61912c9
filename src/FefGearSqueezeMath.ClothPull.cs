/*
 * Reshapes body mesh vertices against armour and against bone girth. ClothPullPass finds
 * cloth-flagged body vertices that sit outside the armour. It casts rays outward from each
 * vertex's dominant bone axis and moves those vertices under the armour surface or towards the
 * bone. It keeps only large enough connected patches, then blends their edges over neighbour rings
 * and tapers the move towards pinned vertices, writing the result into X3 and status strings. The
 * girth helpers measure per-bone median radii on a race mesh and a vanilla mesh, turn them into
 * clamped ratios, and convert those into per-vertex radial offsets. PrincAxis, SolveN, ArmSolve
 * and ArmApply fit and apply a least-squares transform of an arm's offsets.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        // The cloth pull: body cloth that shows through the armour is pulled
        // inward along its bone, to just under the armour's inner surface, or
        // collapsed towards the bone where it would still be exposed. Patches
        // too small, and a total too small, are left untouched.
        internal static void ClothPullPass(Vector3[] X, Vector3[] X3, int[] F, int[] uid, int[][] nbr, string[][] WN, float[][] WW,
            Dictionary<string, Vector3> segH, Dictionary<string, Vector3> segT, FefSqBvh ta, bool[] cloth, Func<Vector3, string> segNearest)
        {
            // Status fields are reset first, so an early return reports zero moves and empty
            // strings rather than leftovers from an earlier run.
            ClothMoved = 0;
            ClothStat = "";
            ClothDbg = "";
            // The cloth array must hold one flag per vertex; otherwise the pass returns with X3
            // untouched.
            if (!ClothPull || cloth == null || cloth.Length != X.Length)
                return;

            int vertCount = X.Length;
            int uniqueCount = nbr.Length;
            // Snapshot of X3 before any move; every written position is start plus a shift, so
            // moves never compound.
            Vector3[] start = (Vector3[])X3.Clone();

            // first vertex and all split copies of each welded position
            int[] first = new int[uniqueCount];
            // A welded id that no vertex maps to keeps -1 here, so the later reads of
            // cloth[first[u]] and frozen[first[u]] rely on every id in 0..uniqueCount-1 having at
            // least one vertex.
            for (int u = 0; u < uniqueCount; u++)
                first[u] = -1;
            List<int>[] copies = new List<int>[uniqueCount];
            for (int u = 0; u < uniqueCount; u++)
                copies[u] = new List<int>();
            // Vertices sharing a welded id uid[vi] are split copies of one position; copies lists
            // them in ascending vertex order, and first holds the lowest one.
            for (int vi = 0; vi < vertCount; vi++)
            {
                int u = uid[vi];
                if (first[u] < 0)
                    first[u] = vi;
                copies[u].Add(vi);
            }

            // cloth mask, cleaned of lone specks and pinholes by its neighbours
            bool[] isCloth = new bool[uniqueCount];
            // The welded cloth flag is read from the lowest copy only.
            for (int u = 0; u < uniqueCount; u++)
                isCloth[u] = cloth[first[u]];
            bool[] clothMask = (bool[])isCloth.Clone();
            // share is the fraction of a position's neighbours that are cloth, read from the
            // uncleaned isCloth so loop order does not matter. For example, a cloth vertex with 1
            // cloth neighbour out of 6 has share 0.17 and is dropped, while a non-cloth vertex
            // with 5 of 6 has share 0.83 and is added. Positions with no neighbours keep their
            // flag.
            for (int u = 0; u < uniqueCount; u++)
            {
                if (nbr[u].Length == 0)
                    continue;
                float share = 0f;
                foreach (int nb in nbr[u])
                    if (isCloth[nb])
                        share++;
                share /= nbr[u].Length;
                if (isCloth[u] && share < 0.2f)
                    clothMask[u] = false;
                else if (!isCloth[u] && share > 0.8f)
                    clothMask[u] = true;
            }

            // vertices mostly weighted to a frozen bone never move
            bool[] frozen = new bool[vertCount];
            // Sums the weight of every bone whose name contains any ClothFrozen entry; half or
            // more freezes the vertex. For example, weights 0.3 and 0.2 on matching bones give
            // 0.5, so the vertex is frozen.
            for (int vi = 0; vi < vertCount; vi++)
            {
                float frozenWeight = 0f;
                for (int bi = 0; bi < WN[vi].Length; bi++)
                {
                    string name = WN[vi][bi];
                    if (ClothFrozen.Any(f => name.Contains(f)))
                        frozenWeight += WW[vi][bi];
                }
                frozen[vi] = frozenWeight >= 0.5f;
            }

            // pullKind records the path taken: 0 not moved, 1 pulled under the surface, 2 pulled
            // then collapsed because the target was still exposed, 3 collapsed only. rayDist,
            // farHit and nearHit exist only for the debug dump.
            Vector3[] pullOffset = new Vector3[vertCount];
            byte[] pullKind = new byte[vertCount];
            float[] rayDist = new float[vertCount];
            float[] farHit = new float[vertCount];
            float[] nearHit = new float[vertCount];
            bool[] pulled = new bool[vertCount];
            bool[] noArmour = new bool[vertCount];
            int clothCount = 0;
            int behindCount = 0;
            int collapsedCount = 0;

            for (int vi = 0; vi < vertCount; vi++)
            {
                if (!clothMask[uid[vi]] || frozen[vi] || WN[vi].Length == 0)
                    continue;
                // Dominant bone by weight; with a strict comparison, a tie keeps the earlier
                // entry.
                int top = 0;
                for (int bi = 1; bi < WN[vi].Length; bi++)
                    if (WW[vi][bi] > WW[vi][top])
                        top = bi;
                string bone = WN[vi][top];
                // Vertices dominated by Neck use the Spine2 segment instead.
                if (bone == "Neck")
                    bone = "Spine2";
                // segT is read with the same key, so it must contain every bone that segH
                // contains.
                if (!segH.ContainsKey(bone))
                    continue;

                Vector3 pos = start[vi];
                Vector3 head = segH[bone];
                Vector3 tail = segT[bone];
                float len = (tail - head).magnitude;
                // Degenerate segments are skipped before len is used as a divisor.
                if (len < 1e-05f)
                    continue;
                // along is the projection as a fraction of the segment, clamped to 0..1, so
                // axisPoint is the nearest point on the segment. For example, with head (0,0,0),
                // tail (0,1,0) and pos (0.1,1.2,0), the projection 1.2 clamps to 1 and axisPoint
                // is the tail.
                float along = Mathf.Clamp01(Vector3.Dot(pos - head, (tail - head) / len) / len);
                Vector3 axisPoint = head + along * (tail - head);
                // clothCount includes vertices that the armour proximity test below then rejects.
                clothCount++;

                // ClothFarCm is converted to metres. A vertex with no armour within that radius is
                // marked noArmour, which later pins its welded position and the rings around it.
                if (!ta.Nearest(pos, ClothFarCm / 100f, out _))
                {
                    noArmour[vi] = true;
                    continue;
                }

                Vector3 dir = pos - axisPoint;
                float dist = dir.magnitude;
                // A vertex lying on the axis has no outward direction to cast along.
                if (dist < 0.0001f)
                    continue;
                dir /= dist;

                // walk the armour hits outward from the bone, keeping only
                // those on a compatible segment
                float from = 0f;
                float far = -1f;
                float near = -1f;
                // Up to 8 casts walk outward from axisPoint within 0.9 m, each restarting 0.1 mm
                // past the last hit. far is the outermost compatible hit; near is the closest
                // compatible hit beyond 30% of the vertex's distance. For example, with dist 0.1
                // and hits at 0.02, 0.08 and 0.12, far is 0.12 and near is 0.08, because 0.02 is
                // under 0.03.
                for (int cast = 0; cast < 8 && 0.9f - from > 0.0001f; cast++)
                {
                    float hit = ta.Cast(axisPoint + dir * from, dir, 0.9f - from);
                    // A negative Cast result is taken as no further hit along the ray.
                    if (hit < 0f)
                        break;
                    float at = from + hit;
                    from = at + 0.0001f;
                    // A hit whose nearest segment fails Compat with this vertex's bone is ignored,
                    // but from has already advanced past it.
                    if (!Compat(segNearest(axisPoint + dir * at), bone))
                        continue;
                    if (at > far)
                        far = at;
                    if (at > 0.3f * dist && (near < 0f || at < near))
                        near = at;
                }
                // With no compatible hit, the vertex stays put and is not counted as behind
                // armour.
                if (far < 0f)
                    continue;

                rayDist[vi] = dist;
                farHit[vi] = far;
                nearHit[vi] = near;
                behindCount++;

                bool doMove = false;
                Vector3 target = pos;
                // Mode 0 uses the outermost hit as the surface; other modes use the nearer of near
                // (when found) and far. The distance test below compares against that surface only
                // in mode 2 and against far otherwise.
                float surface = ClothMode == 0 ? far : Mathf.Min(far, near > 0f ? near : far);
                // For example, in mode 0 with dist 0.12, far 0.10 and ClothMinCm 1, the excess
                // 0.02 exceeds 0.01, so the target becomes axisPoint + dir * (0.10 -
                // ClothSinkCm/100).
                if (dist - (ClothMode == 2 ? surface : far) > ClothMinCm / 100f)
                {
                    target = axisPoint + dir * (surface - ClothSinkCm / 100f);
                    doMove = true;
                    pullKind[vi] = 1;
                    // If the new target is still exposed at gap ClothGapCm, it is moved instead to
                    // the fraction ClothCollapse of far along the same ray.
                    if (!ClothNoCollapse && ClothExposed(ta, target, ClothGapCm))
                    {
                        target = axisPoint + dir * (ClothCollapse * far);
                        collapsedCount++;
                        pullKind[vi] = 2;
                    }
                }
                else if (!ClothNoCollapse && dist > ClothCollapse * far + 0.005f && ClothExposed(ta, pos, ClothGapCm))
                {
                    // Reached when the vertex is within the threshold of the armour but is exposed
                    // where it stands and lies more than 5 mm beyond the collapse point.
                    target = axisPoint + dir * (ClothCollapse * far);
                    doMove = true;
                    collapsedCount++;
                    pullKind[vi] = 3;
                }
                if (doMove)
                {
                    pullOffset[vi] = target - pos;
                    pulled[vi] = true;
                }
            }

            // Per-vertex results fold into one shift per welded position: the first pulled copy's
            // offset wins, and pinned comes from the lowest copy's frozen flag.
            bool[] take = new bool[uniqueCount];
            Vector3[] shift = new Vector3[uniqueCount];
            bool[] pinned = new bool[uniqueCount];
            for (int u = 0; u < uniqueCount; u++)
            {
                pinned[u] = frozen[first[u]];
                foreach (int vi in copies[u])
                {
                    if (pulled[vi])
                    {
                        take[u] = true;
                        shift[u] = pullOffset[vi];
                        break;
                    }
                }
            }

            // cloth with no armour nearby, and the rings around it, stay put
            bool[] bare = new bool[uniqueCount];
            // A position counts as bare if any of its copies found no armour nearby.
            for (int u = 0; u < uniqueCount; u++)
            {
                foreach (int vi in copies[u])
                {
                    if (noArmour[vi])
                    {
                        bare[u] = true;
                        break;
                    }
                }
            }
            // Positions whose ring value is at most ClothProtRings lose their shift and become
            // pinned, so cloth near bare areas is neither moved nor blended.
            int[] bareRing = ClothRings(nbr, bare, ClothProtRings);
            for (int u = 0; u < uniqueCount; u++)
            {
                if (bareRing[u] <= ClothProtRings)
                {
                    take[u] = false;
                    shift[u] = Vector3.zero;
                    pinned[u] = true;
                }
            }

            // a third of each triangle's area per corner
            float[] area = new float[uniqueCount];
            // F is read as flat index triples, and leftover indices beyond the last full triple
            // are ignored. Each corner gets a third of its triangle's area, measured on X and
            // summed per welded id. For example, a right triangle with 0.1 m legs has 0.005 m², so
            // each corner gets about 0.00167 m².
            for (int f = 0; f + 2 < F.Length; f += 3)
            {
                float share = 0.5f * Vector3.Cross(X[F[f + 1]] - X[F[f]], X[F[f + 2]] - X[F[f]]).magnitude / 3f;
                for (int c = 0; c < 3; c++)
                    area[uid[F[f + c]]] += share;
            }

            // connected patches of taken cloth; small ones are dropped
            bool[] kept = new bool[uniqueCount];
            bool[] seen = new bool[uniqueCount];
            float keptArea = 0f;
            // Depth-first fill over nbr through taken positions; seen is set when a position is
            // pushed, so each one is visited once.
            for (int u = 0; u < uniqueCount; u++)
            {
                if (!take[u] || seen[u])
                    continue;
                List<int> patch = new List<int>();
                Stack<int> stack = new Stack<int>();
                stack.Push(u);
                seen[u] = true;
                float patchArea = 0f;
                while (stack.Count > 0)
                {
                    int cur = stack.Pop();
                    patch.Add(cur);
                    patchArea += area[cur];
                    foreach (int nb in nbr[cur])
                    {
                        if (take[nb] && !seen[nb])
                        {
                            seen[nb] = true;
                            stack.Push(nb);
                        }
                    }
                }
                // Areas are in m² and are multiplied by 10000 to compare in cm². For example, a
                // patch of 0.0012 m² counts as 12 cm².
                if (patchArea * 10000f >= ClothPatchMinCm2)
                {
                    foreach (int pu in patch)
                        kept[pu] = true;
                    keptArea += patchArea;
                }
            }

            // If the surviving patches total less than ClothWholeMinCm2, the pass returns before
            // writing X3, leaving ClothMoved at 0 and ClothDbg empty.
            if (keptArea * 10000f < ClothWholeMinCm2)
            {
                ClothStat = clothCount + " cloth, " + behindCount + " behind armour radius, patches "
                    + (keptArea * 10000f).ToString("0") + " cm2 < " + ClothWholeMinCm2 + " = unchanged";
                return;
            }

            // take now means kept. Shifts of dropped patches are zeroed so that they act as still
            // ground in the blend.
            take = kept;
            for (int u = 0; u < uniqueCount; u++)
                if (!kept[u])
                    shift[u] = Vector3.zero;

            // rings around the taken patches blend the move out
            int[] takeRing = ClothRings(nbr, take, ClothRing);
            // Blend positions are untaken, unpinned positions within ClothRing of a kept patch.
            bool[] blend = new bool[uniqueCount];
            List<int> blendList = new List<int>();
            for (int u = 0; u < uniqueCount; u++)
            {
                if (!take[u] && takeRing[u] <= ClothRing && !pinned[u])
                {
                    blend[u] = true;
                    blendList.Add(u);
                }
            }
            // Each iteration reads the old shifts and writes into a copy, so update order does not
            // matter. Only blend positions change: taken positions hold their shift and every
            // other position holds zero. For example, a blend vertex with two neighbours shifted 1
            // cm and two at zero gets 0.5 cm after one iteration.
            for (int it = 0; it < ClothIters; it++)
            {
                Vector3[] next = (Vector3[])shift.Clone();
                foreach (int u in blendList)
                {
                    Vector3 sum = Vector3.zero;
                    foreach (int nb in nbr[u])
                        sum += shift[nb];
                    next[u] = nbr[u].Length != 0 ? sum / nbr[u].Length : Vector3.zero;
                }
                shift = next;
            }

            // ease the move off towards pinned vertices
            int[] pinRing = ClothRings(nbr, pinned, ClothTaperRings);
            // Scales each shift by min(1, ring value / ClothTaperRings). For example, with
            // ClothTaperRings 4, a value of 1 keeps a quarter of the shift, and 4 or more keeps
            // all of it.
            for (int u = 0; u < uniqueCount; u++)
                shift[u] *= Mathf.Min(1f, (float)pinRing[u] / (float)ClothTaperRings);

            for (int u = 0; u < uniqueCount; u++)
            {
                // Only taken and blend positions are written, and every split copy gets the same
                // shift added to its own start.
                if (!take[u] && !blend[u])
                    continue;
                foreach (int vi in copies[u])
                {
                    X3[vi] = start[vi] + shift[u];
                    // ClothMoved counts vertex copies, not welded positions, and only shifts
                    // longer than 0.1 mm.
                    if (shift[u].sqrMagnitude > 1e-08f)
                        ClothMoved++;
                }
            }

            StringBuilder dbg = new StringBuilder();
            // One debug line per vertex that is in the cleaned cloth mask or was moved: index,
            // axis distance, far hit, near hit, pull kind, taken flag and moved centimetres.
            // Vertices that stopped before the ray walk print zeros.
            for (int vi = 0; vi < vertCount; vi++)
            {
                int u = uid[vi];
                if (!clothMask[u] && !take[u] && !blend[u])
                    continue;
                float movedCm = take[u] || blend[u] ? shift[u].magnitude * 100f : 0f;
                dbg.Append("c ").Append(vi)
                   .Append(' ').Append(rayDist[vi].ToString("0.0000"))
                   .Append(' ').Append(farHit[vi].ToString("0.0000"))
                   .Append(' ').Append(nearHit[vi].ToString("0.0000"))
                   .Append(' ').Append(pullKind[vi])
                   .Append(' ').Append(take[u] ? 1 : 0)
                   .Append(' ').Append(movedCm.ToString("0.00"))
                   .Append('\n');
            }
            ClothDbg = dbg.ToString();
            ClothStat = clothCount + " cloth, " + behindCount + " behind armour radius, " + collapsedCount
                + " collapsed, patches " + (keptArea * 10000f).ToString("0") + " cm2, " + ClothMoved + " moved";
        }

        // The bone holding the largest weight of each vertex, "" if none.
        internal static string[] DominantBones(BoneWeight[] W, string[] names)
        {
            // Picks the largest of the four weights with strict comparisons, so ties keep the
            // lower slot. The result is "" when all weights are zero or the index is outside
            // names.
            string[] result = new string[W.Length];
            for (int i = 0; i < result.Length; i++)
            {
                BoneWeight bw = W[i];
                int index = bw.boneIndex0;
                float weight = bw.weight0;
                if (bw.weight1 > weight)
                {
                    weight = bw.weight1;
                    index = bw.boneIndex1;
                }
                if (bw.weight2 > weight)
                {
                    weight = bw.weight2;
                    index = bw.boneIndex2;
                }
                if (bw.weight3 > weight)
                {
                    weight = bw.weight3;
                    index = bw.boneIndex3;
                }
                result[i] = weight > 0f && index >= 0 && index < names.Length ? names[index] : "";
            }
            return result;
        }

        // The bone segment nearest each vertex, within 0.6 m, "" if none.
        internal static string[] NearestSegments(Vector3[] V, Dictionary<string, GirthBone> bones)
        {
            List<string> names = new List<string>();
            List<GirthBone> segs = new List<GirthBone>();
            foreach (KeyValuePair<string, GirthBone> kv in bones)
            {
                names.Add(kv.Key);
                segs.Add(kv.Value);
            }
            string[] result = new string[V.Length];
            for (int vi = 0; vi < V.Length; vi++)
            {
                // best holds a squared distance, 0.36 = 0.6², and a strict comparison keeps the
                // earlier segment on ties. Clamping along to 0..Len treats Axis as a unit vector.
                float best = 0.36f;
                int bestIndex = -1;
                for (int si = 0; si < segs.Count; si++)
                {
                    GirthBone seg = segs[si];
                    float along = Mathf.Clamp(Vector3.Dot(V[vi] - seg.Head, seg.Axis), 0f, seg.Len);
                    float d2 = (V[vi] - (seg.Head + seg.Axis * along)).sqrMagnitude;
                    if (d2 < best)
                    {
                        best = d2;
                        bestIndex = si;
                    }
                }
                result[vi] = bestIndex >= 0 ? names[bestIndex] : "";
            }
            return result;
        }

        /// <summary>
        /// Sorts the list in place and returns the element at the rounded index q*(Count-1). For
        /// example, with 11 values, q 0.1 gives index 1 and q 0.9 gives index 9.
        /// </summary>
        private static float PctG(List<float> l, float q)
        {
            l.Sort();
            return l[Mathf.Clamp((int)(q * (l.Count - 1) + 0.5f), 0, l.Count - 1)];
        }

        // Median distance from the bone axis of the vertices dominated by the
        // bone, over the middle 10..90 % of its length; -1 if too few.
        internal static float MedianRadius(Vector3[] V, string[] dom, string bone, GirthBone gb, out int n)
        {
            // along and verts stay index-aligned, which is why a separate copy is sorted below.
            List<float> along = new List<float>();
            List<int> verts = new List<int>();
            for (int vi = 0; vi < V.Length; vi++)
            {
                if (dom[vi] == bone)
                {
                    along.Add(Vector3.Dot(V[vi] - gb.Head, gb.Axis));
                    verts.Add(vi);
                }
            }
            // n stays 0 when too few vertices are dominated by the bone.
            n = 0;
            if (along.Count < GirthMinVerts)
                return -1f;
            List<float> sorted = new List<float>(along);
            float lo = PctG(sorted, 0.1f);
            float hi = PctG(sorted, 0.9f);
            List<float> radii = new List<float>();
            for (int i = 0; i < verts.Count; i++)
            {
                // Keeping only the 10th to 90th percentile of axial positions drops vertices near
                // the ends of the bone.
                if (along[i] >= lo && along[i] <= hi)
                {
                    Vector3 rel = V[verts[i]] - gb.Head;
                    // Radial distance: rel with its component along the axis removed.
                    radii.Add((rel - gb.Axis * Vector3.Dot(rel, gb.Axis)).magnitude);
                }
            }
            n = radii.Count;
            // The trimmed band must still hold GirthMinVerts samples.
            if (n < GirthMinVerts)
                return -1f;
            return PctG(radii, 0.5f);
        }

        // Race over vanilla girth per bone, clamped; a shoulder without its
        // own reading takes the arm's.
        internal static Dictionary<string, float> GirthRatios(Vector3[] rV, string[] rDom, Vector3[] vV, string[] vDom,
            Dictionary<string, GirthBone> bones, Dictionary<string, GirthBone> vbones, out string log)
        {
            Dictionary<string, float> ratios = new Dictionary<string, float>();
            StringBuilder sb = new StringBuilder();
            // The first element of each GirthBoneDefs entry is the bone name. A bone missing from
            // either mesh is skipped without a log entry.
            foreach (string[] def in GirthBoneDefs)
            {
                string bone = def[0];
                GirthBone raceBone, vanBone;
                if (!bones.TryGetValue(bone, out raceBone) || !vbones.TryGetValue(bone, out vanBone))
                    continue;
                int raceN;
                float raceR = MedianRadius(rV, rDom, bone, raceBone, out raceN);
                int vanN;
                float vanR = MedianRadius(vV, vDom, bone, vanBone, out vanN);
                // A -1 from MedianRadius on either mesh is logged as n/a, with both vertex counts.
                if (raceR <= 0f || vanR <= 0f)
                {
                    sb.Append(bone + " n/a (race " + raceN + " van " + vanN + " verts); ");
                }
                else
                {
                    // For example, a race radius of 0.06 over a vanilla radius of 0.05 gives 1.2,
                    // which is then clamped to GirthMin..GirthMax.
                    float ratio = Mathf.Clamp(raceR / vanR, GirthMin, GirthMax);
                    ratios[bone] = ratio;
                    sb.Append(bone + " " + ratio.ToString("0.00", CultureInfo.InvariantCulture)
                        + " (race " + (raceR * 100f).ToString("0.0", CultureInfo.InvariantCulture) + " cm n" + raceN
                        + ", van " + (vanR * 100f).ToString("0.0", CultureInfo.InvariantCulture) + " cm n" + vanN + "); ");
                }
            }
            // A shoulder takes the arm's ratio only when it has none of its own and the arm has
            // one.
            foreach (string side in new string[] { "Left", "Right" })
            {
                float armRatio;
                if (!ratios.ContainsKey(side + "Shoulder") && ratios.TryGetValue(side + "Arm", out armRatio))
                {
                    ratios[side + "Shoulder"] = armRatio;
                    sb.Append(side + "Shoulder takes " + side + "Arm " + armRatio.ToString("0.00", CultureInfo.InvariantCulture) + "; ");
                }
            }
            log = sb.ToString();
            return ratios;
        }

        // Per vertex radial offset, the weighted blend of each bone's
        // (ratio - 1) times the vertex's distance from that bone's axis.
        internal static Vector3[] GirthOffsets(Vector3[] G, BoneWeight[] W, string[] boneNames,
            Dictionary<string, GirthBone> bones, Dictionary<string, float> ratio)
        {
            Vector3[] result = new Vector3[G.Length];
            for (int k = 0; k < G.Length; k++)
            {
                BoneWeight bw = W[k];
                Vector3 acc = Vector3.zero;
                float tot = 0f;
                // tot gathers every positive weight, even for bones without a segment or ratio, so
                // such weights dilute the offset. For example, 0.5 on a bone with ratio 1.4 and
                // 0.5 on an unlisted bone gives 0.5 * 0.4 * radial.
                void Add(int bi, float w)
                {
                    if (w <= 0f)
                        return;
                    tot += w;
                    // An out-of-range bone index still counts in tot but adds no offset.
                    if (bi < 0 || bi >= boneNames.Length)
                        return;
                    GirthBone gb;
                    float r;
                    if (!bones.TryGetValue(boneNames[bi], out gb) || !ratio.TryGetValue(boneNames[bi], out r))
                        return;
                    Vector3 rel = G[k] - gb.Head;
                    Vector3 radial = rel - gb.Axis * Vector3.Dot(rel, gb.Axis);
                    acc += w * (r - 1f) * radial;
                }
                Add(bw.boneIndex0, bw.weight0);
                Add(bw.boneIndex1, bw.weight1);
                Add(bw.boneIndex2, bw.weight2);
                Add(bw.boneIndex3, bw.weight3);
                // A vertex with no positive weight keeps a zero offset.
                if (tot > 0f)
                    result[k] = acc / tot;
            }
            return result;
        }

        /// <summary>
        /// Runs GirthOffsets on a small known case and returns "ok" or the first failure. Bone A
        /// has ratio 1.4 and B has 1. A vertex 0.1 m off A's axis should end at 0.14, and a half-A
        /// half-B vertex at z 0.2 should gain 0.5 * 0.4 * 0.2 = 0.04, ending at 0.24. A vertex on
        /// the axis and a vertex weighted to bone C, which has no segment, should not move.
        /// </summary>
        internal static string GirthSelfCheck()
        {
            Dictionary<string, GirthBone> bones = new Dictionary<string, GirthBone>
            {
                { "A", new GirthBone { Head = Vector3.zero, Axis = Vector3.up, Len = 1f } },
                { "B", new GirthBone { Head = Vector3.zero, Axis = Vector3.up, Len = 1f } },
            };
            Dictionary<string, float> ratios = new Dictionary<string, float> { { "A", 1.4f }, { "B", 1f } };
            Vector3[] verts = new Vector3[]
            {
                new Vector3(0.1f, 0.3f, 0f), new Vector3(0f, 0.5f, 0.2f),
                new Vector3(0f, 0.7f, 0f), new Vector3(0.1f, 0.2f, 0f)
            };
            BoneWeight[] weights = new BoneWeight[]
            {
                new BoneWeight { boneIndex0 = 0, weight0 = 1f },
                new BoneWeight { boneIndex0 = 0, weight0 = 0.5f, boneIndex1 = 1, weight1 = 0.5f },
                new BoneWeight { boneIndex0 = 0, weight0 = 1f },
                new BoneWeight { boneIndex0 = 2, weight0 = 1f },
            };
            Vector3[] off = GirthOffsets(verts, weights, new string[] { "A", "B", "C" }, bones, ratios);
            if (Mathf.Abs(off[0].y) > 1e-06f || Mathf.Abs((verts[0] + off[0]).x - 0.14f) > 1e-05f)
                return "FAIL single-bone vertex " + off[0].ToString("0.0000");
            if (Mathf.Abs(off[1].y) > 1e-06f || Mathf.Abs((verts[1] + off[1]).z - 0.24f) > 1e-05f)
                return "FAIL blended vertex " + off[1].ToString("0.0000");
            if (off[2].sqrMagnitude > 1e-12f)
                return "FAIL vertex on the axis moved " + off[2].ToString("0.0000");
            if (off[3].sqrMagnitude > 1e-12f)
                return "FAIL unlisted bone moved a vertex " + off[3].ToString("0.0000");
            return "ok";
        }

        // Principal axis of a point cloud by power iteration, with its
        // extent along the axis and its width across it.
        private static Vector3 PrincAxis(List<Vector3> pts, out float ext, out float wid)
        {
            Vector3 mean = Vector3.zero;
            foreach (Vector3 pt in pts)
                mean += pt;
            mean /= (float)pts.Count;

            // Covariance sums are not divided by the count, which scales the matrix without
            // changing its eigenvectors.
            double xx = 0d, xy = 0d, xz = 0d, yy = 0d, yz = 0d, zz = 0d;
            foreach (Vector3 pt in pts)
            {
                Vector3 d = pt - mean;
                xx += d.x * d.x;
                xy += d.x * d.y;
                xz += d.x * d.z;
                yy += d.y * d.y;
                yz += d.y * d.z;
                zz += d.z * d.z;
            }

            // Power iteration: 60 multiplications by the covariance turn the start vector towards
            // the dominant eigenvector. Adding 1e-30 avoids division by zero when all points
            // coincide.
            double ax = 1d, ay = 0.3, az = 0.2;
            for (int it = 0; it < 60; it++)
            {
                double nx = xx * ax + xy * ay + xz * az;
                double ny = xy * ax + yy * ay + yz * az;
                double nz = xz * ax + yz * ay + zz * az;
                double norm = Math.Sqrt(nx * nx + ny * ny + nz * nz) + 1e-30;
                ax = nx / norm;
                ay = ny / norm;
                az = nz / norm;
            }
            Vector3 axis = new Vector3((float)ax, (float)ay, (float)az).normalized;

            // Extent and width are measured about the mean; the width is twice the largest
            // distance of any point from the axis.
            float lo = 1e+09f;
            float hi = -1e+09f;
            float radius = 0f;
            foreach (Vector3 pt in pts)
            {
                Vector3 d = pt - mean;
                float along = Vector3.Dot(d, axis);
                lo = Mathf.Min(lo, along);
                hi = Mathf.Max(hi, along);
                radius = Mathf.Max(radius, (d - axis * along).magnitude);
            }
            ext = hi - lo;
            wid = 2f * radius;
            return axis;
        }

        // Gauss-Jordan with partial pivoting; a singular column solves to 0.
        private static float[] SolveN(double[,] A, double[] b, int n)
        {
            // Works on an augmented copy, so A and b are left unchanged.
            double[,] m = new double[n, n + 1];
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                    m[r, c] = A[r, c];
                m[r, n] = b[r];
            }
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                        pivot = r;
                // A column whose largest remaining entry is below 1e-18 is skipped, and its
                // unknown comes out as 0 below.
                if (Math.Abs(m[pivot, col]) < 1e-18)
                    continue;
                if (pivot != col)
                {
                    for (int c = 0; c <= n; c++)
                    {
                        double tmp = m[col, c];
                        m[col, c] = m[pivot, c];
                        m[pivot, c] = tmp;
                    }
                }
                // Eliminates both above and below the pivot, so the matrix ends diagonal and no
                // back substitution is needed.
                for (int r = 0; r < n; r++)
                {
                    if (r == col)
                        continue;
                    double factor = m[r, col] / m[col, col];
                    for (int c = col; c <= n; c++)
                        m[r, c] -= factor * m[col, c];
                }
            }
            float[] x = new float[n];
            for (int r = 0; r < n; r++)
                x[r] = Math.Abs(m[r, r]) > 1e-18 ? (float)(m[r, n] / m[r, r]) : 0f;
            return x;
        }

        // Least squares fit of an arm's offsets: a translation, a radial
        // scale, a radial taper along the axis and an axial scale. A
        // positive saFix pins the axial scale to that value.
        private static float[] ArmSolve(List<int> vs, Vector3[] G, Vector3[] off, GirthPair p, float saFix)
        {
            // Six unknowns: translation x0..x2, radial scale x3, radial taper per metre along the
            // axis x4, and axial scale x5. Each vertex adds three rows, one per coordinate, to the
            // normal equations, with the new position relative to VanCentre as the target.
            double[,] normal = new double[6, 6];
            double[] rhs = new double[6];
            foreach (int vi in vs)
            {
                Vector3 rel = G[vi] - p.VanCentre;
                float along = Vector3.Dot(rel, p.Axis);
                Vector3 axial = p.Axis * along;
                Vector3 radial = rel - axial;
                Vector3 target = off[vi] + rel;
                for (int c = 0; c < 3; c++)
                {
                    double[] row = new double[6];
                    row[c] = 1d;
                    row[3] = radial[c];
                    row[4] = along * radial[c];
                    row[5] = axial[c];
                    for (int r = 0; r < 6; r++)
                    {
                        rhs[r] += row[r] * target[c];
                        for (int s = 0; s < 6; s++)
                            normal[r, s] += row[r] * row[s];
                    }
                }
            }
            // A tiny ridge on the taper and axial scale keeps the system solvable when the
            // vertices span little length. The matching rhs term pulls the axial scale towards 1
            // rather than 0.
            normal[4, 4] += 1e-05;
            normal[5, 5] += 1e-05;
            rhs[5] += 1e-05;
            // When saFix is positive, a 1e6 penalty outweighs the data, so x5 comes out
            // essentially equal to saFix.
            if (saFix > 0f)
            {
                normal[5, 5] += 1e+06;
                rhs[5] += 1e+06 * saFix;
            }
            return SolveN(normal, rhs, 6);
        }

        private static Vector3 ArmApply(float[] x, GirthPair p, Vector3 g)
        {
            Vector3 rel = g - p.VanCentre;
            float along = Vector3.Dot(rel, p.Axis);
            Vector3 axial = p.Axis * along;
            Vector3 radial = rel - axial;
            // Uses the same axial and radial split as ArmSolve. For example, x = (0,0,0,1,0,1)
            // returns g unchanged.
            return p.VanCentre + new Vector3(x[0], x[1], x[2]) + (x[3] + x[4] * along) * radial + x[5] * axial;
        }
    }
}
