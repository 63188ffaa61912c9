/*
 * Computes per-vertex offsets that push gear mesh pieces out of a body mesh, plus diagnostic text
 * about the result. PushRigid starts from LiftOffsets and splits the mesh into welded islands with
 * WeldIslands, which groups vertices by WeldKey position and then joins them through triangles. It
 * then classifies each island from its bone segment, its angular coverage around that bone and its
 * Pca extents. Rings are scaled about the bone axis and plates are moved along one direction or
 * made to follow nearby ring and cloth carriers. Strap, ClearShift and MeasureTxt work on the same
 * offset arrays and on the class's static surfaces and weights.
 */
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        internal static string MeasureTxt(Vector3[] G, List<int> vs, Vector3[] off, string[] dom, Vector3 cen, GirthPair p)
        {
            // Invariant culture keeps a dot as the decimal mark whatever the machine locale is, so
            // logs from different machines compare line by line.
            CultureInfo ic = CultureInfo.InvariantCulture;
            List<int> sample = Sample(vs, 40);
            Vector3 mean = Vector3.zero;
            // The mean offset is averaged over every vertex of the piece, while the clearance
            // figures below use only the sample.
            foreach (int v in vs) mean += off[v];
            mean /= vs.Count;
            float wSum = 0f;
            var domBones = new HashSet<int>();
            int shared = 0;
            if (SurfW != null)
            {
                foreach (int v in vs)
                {
                    BoneWeight bw = SurfW[v];
                    // top is the largest of the four skin weights, and wSum adds it up so the text
                    // can report the mean dominant weight.
                    float top = Mathf.Max(Mathf.Max(bw.weight0, bw.weight1), Mathf.Max(bw.weight2, bw.weight3));
                    wSum += top;
                    // Ties go to the lower slot: if weight0 and weight1 are both 0.5, boneIndex0
                    // is taken.
                    int bone = bw.weight0 >= top ? bw.boneIndex0
                        : bw.weight1 >= top ? bw.boneIndex1
                        : bw.weight2 >= top ? bw.boneIndex2
                        : bw.boneIndex3;
                    domBones.Add(bone);
                    // This tests stored slot 1 as it stands, not the second-largest weight.
                    if (bw.weight1 > 0.05f) shared++;
                }
            }
            string frame = "";
            if (p != null)
            {
                // The radial vector runs from the vanilla centre to the piece centre with its
                // component along the axis removed. If the piece sits on the axis, radDir is zero
                // and radial reads 0.
                Vector3 rad = cen - p.VanCentre;
                rad -= p.Axis * Vector3.Dot(rad, p.Axis);
                Vector3 radDir = rad.sqrMagnitude > 1e-8f ? rad.normalized : Vector3.zero;
                float along = Vector3.Dot(mean, p.Axis);
                float radial = Vector3.Dot(mean, radDir);
                // rest is what remains of the mean offset after the along and radial parts. For
                // example, mean (0.01,0.02,0) with axis (0,1,0) and radDir (1,0,0) gives along
                // 2.0, radial 1.0 and rest 0.0 cm.
                Vector3 rest = mean - p.Axis * along - radDir * radial;
                frame = " | bone frame along " + F1(along * 100f) + " radial " + F1(radial * 100f)
                    + " rest " + F1(rest.magnitude * 100f) + " (ring D " + F1(p.D.magnitude * 100f)
                    + " cm, van axis radius at piece " + F1(rad.magnitude * 100f) + ")";
            }
            // Before and vanilla pass null offsets and after passes off, so the three clearances
            // are taken on the same sampled vertices.
            return "w mean dom " + (wSum / vs.Count).ToString("0.00", ic)
                + " distinct dom bones " + domBones.Count + " with 2nd weight>5% " + shared
                + " | centre cm (" + F1(cen.x * 100f) + "," + F1(cen.y * 100f) + "," + F1(cen.z * 100f) + ")"
                + " | offset cm (" + F1(mean.x * 100f) + "," + F1(mean.y * 100f) + "," + F1(mean.z * 100f) + ")"
                + frame
                + " | clearance cm race before " + ClearTxt(SurfRace, G, sample, null, Vector3.zero)
                + " after " + ClearTxt(SurfRace, G, sample, off, Vector3.zero)
                + " | vanilla " + ClearTxt(SurfVan, G, sample, null, Vector3.zero);
        }

        // Spreads the offsets of already moved vertices along the island's edges: welded neighbours within
        // GirthStrapCm of a moved vertex take its offset, faded linearly with the walked distance.
        internal static void Strap(Vector3[] G, int[] tris, int[] isle, Dictionary<int, int> rep, List<int> moved, Vector3[] off)
        {
            // The setting is in centimetres and is converted to metres; zero or a negative value
            // turns strapping off.
            float reach = GirthStrapCm * 0.01f;
            if (reach <= 0f) return;
            var inIsle = new HashSet<int>(isle);
            var adj = new Dictionary<int, List<int>>();
            // Edges join weld representatives, so vertices split at a seam act as one node, and
            // edges that collapse onto one representative are dropped.
            Action<int, int> edge = (a, b) =>
            {
                int ra = rep[a], rb = rep[b];
                if (ra == rb) return;
                List<int> l;
                if (!adj.TryGetValue(ra, out l)) { l = new List<int>(); adj[ra] = l; }
                l.Add(rb);
                if (!adj.TryGetValue(rb, out l)) { l = new List<int>(); adj[rb] = l; }
                l.Add(ra);
            };
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                // A triangle is taken when its first corner belongs to the island.
                if (!inIsle.Contains(i0)) continue;
                edge(i0, i1);
                edge(i1, i2);
                edge(i2, i0);
            }
            var dist = new Dictionary<int, float>();
            var src = new Dictionary<int, Vector3>();
            var seeds = new HashSet<int>();
            // Each moved vertex seeds its representative at distance 0 with its own offset. When
            // several moved vertices share a representative, the first one in the list sets the
            // offset.
            foreach (int m in moved)
            {
                int r = rep[m];
                if (seeds.Add(r)) { dist[r] = 0f; src[r] = off[m]; }
            }
            // This is a relaxation of shortest edge-walk distances, capped at 40 sweeps, and it
            // stops early once a sweep changes nothing. A node takes the offset of whichever seed
            // reached it by the shortest walk.
            for (int pass = 0; pass < 40; pass++)
            {
                bool changed = false;
                foreach (var node in adj)
                {
                    float d0;
                    if (!dist.TryGetValue(node.Key, out d0)) continue;
                    foreach (int nb in node.Value)
                    {
                        // Seeds are never overwritten, so their distance stays 0.
                        if (seeds.Contains(nb)) continue;
                        float nd = d0 + (G[node.Key] - G[nb]).magnitude;
                        // Walks of reach or longer are pruned, which keeps the fade factor below
                        // positive.
                        if (nd >= reach) continue;
                        float old;
                        // The 1e-6 tolerance stops nodes flipping between sources at equal
                        // distance.
                        if (!dist.TryGetValue(nb, out old) || nd < old - 1e-6f)
                        {
                            dist[nb] = nd;
                            src[nb] = src[node.Key];
                            changed = true;
                        }
                    }
                }
                if (!changed) break;
            }
            var movedSet = new HashSet<int>(moved);
            foreach (int v in isle)
            {
                // Moved vertices keep the offsets they already have.
                if (movedSet.Contains(v)) continue;
                int r = rep[v];
                if (seeds.Contains(r))
                {
                    // An unmoved vertex welded to a moved one takes the full seed offset, so the
                    // seam does not open.
                    off[v] = src[r];
                }
                else
                {
                    float d;
                    // The faded offset is added to the existing one. For example, with reach 0.03
                    // m and d 0.01 m the factor is 0.667.
                    if (dist.TryGetValue(r, out d)) off[v] += src[r] * Mathf.Clamp01(1f - d / reach);
                }
            }
        }

        internal static float ClearShift(List<Vector3> pts, Vector3 dir, float target, float maxM)
        {
            // Without a race surface, no shift is searched.
            if (SurfRace == null) return 0f;
            // Shifts are scanned from 4 cm inward up to maxM in 5 mm steps, and the first shift
            // whose Q result over the signed distances reaches target is returned. If none reaches
            // it, maxM is returned.
            for (float s = -0.04f; s <= maxM; s += 0.005f)
            {
                var signed = new List<float>();
                foreach (Vector3 pt in pts)
                {
                    Vector3 foot;
                    signed.Add(SurfRace.Signed(pt + dir * s, out foot));
                }
                if (Q(signed, Fall) >= target) return s;
            }
            return maxM;
        }

        static long WeldKey(Vector3 p)
        {
            // Each coordinate is rounded to a 0.5 mm grid (x 0.0012 m gives 2) and masked to 21
            // bits, and the three are packed into 63 bits. Points a hair apart on opposite sides
            // of a rounding boundary get different keys.
            return ((Mathf.RoundToInt(p.x * 2000f) & 0x1FFFFFL) << 42)
                | ((Mathf.RoundToInt(p.y * 2000f) & 0x1FFFFFL) << 21)
                | (Mathf.RoundToInt(p.z * 2000f) & 0x1FFFFFL);
        }

        static float Pct(List<float> l, float q)
        {
            // An empty list gives 0.
            if (l.Count == 0) return 0f;
            // The sort happens in place, so the caller's list comes back reordered.
            l.Sort();
            // Nearest rank by rounding: for 20 values and q 0.95, 0.95*19+0.5 = 18.55 gives index
            // 18, the 19th smallest.
            return l[Mathf.Clamp((int)(q * (l.Count - 1) + 0.5f), 0, l.Count - 1)];
        }

        static string F1(float v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        internal static List<int[]> WeldIslands(Vector3[] G, int[] GF)
        {
            int n = G.Length;
            int[] rep = new int[n];
            Dictionary<long, int> byPos = new Dictionary<long, int>();
            // rep maps each vertex to the first vertex that has the same weld key.
            for (int i = 0; i < n; i++)
            {
                long k = WeldKey(G[i]);
                int r;
                if (!byPos.TryGetValue(k, out r)) { byPos[k] = i; r = i; }
                rep[i] = r;
            }
            int[] par = new int[n];
            for (int i = 0; i < n; i++) par[i] = i;
            Func<int, int> find = null;
            // find uses path halving, and union links the roots of the corners' representatives,
            // so welded duplicates always land in one component.
            find = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };
            Action<int, int> union = (a, b) =>
            {
                int ra = find(rep[a]), rb = find(rep[b]);
                if (ra != rb) par[ra] = rb;
            };
            // Two unions per triangle are enough to connect all three corners.
            for (int k = 0; k + 2 < GF.Length; k += 3)
            {
                union(GF[k], GF[k + 1]);
                union(GF[k + 1], GF[k + 2]);
            }
            var comps = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = find(rep[i]);
                List<int> l;
                if (!comps.TryGetValue(r, out l)) { l = new List<int>(); comps[r] = l; }
                l.Add(i);
            }
            // Components hold the original indices, duplicates included, and are sorted largest
            // first. Vertices in no triangle end up in their representative's component.
            return comps.Values.Select(l => l.ToArray()).OrderByDescending(a => a.Length).ToList();
        }

        static Vector3 Mul3(float[] c, Vector3 v)
        {
            // c holds a symmetric 3x3 matrix as its six upper entries xx, xy, xz, yy, yz, zz.
            return new Vector3(
                c[0] * v.x + c[1] * v.y + c[2] * v.z,
                c[1] * v.x + c[3] * v.y + c[4] * v.z,
                c[2] * v.x + c[4] * v.y + c[5] * v.z);
        }

        // Extent along the two principal axes of a point set via power iteration on PCA scatter matrices: a
        // flat patch stays long-thin in these axes no matter how its silhouette is oriented, which a world-aligned
        // AABB cannot tell apart from a blob.
        static void Pca(Vector3[] G, int[] vs, Vector3 cen,
            out Vector3 e0, out float x0, out float x1)
        {
            // The scatter matrix is built about cen in the same six-entry layout that Mul3 reads.
            var S = new float[6];
            foreach (int v in vs)
            {
                Vector3 d = G[v] - cen;
                S[0] += d.x * d.x; S[1] += d.x * d.y; S[2] += d.x * d.z;
                S[3] += d.y * d.y; S[4] += d.y * d.z; S[5] += d.z * d.z;
            }
            // The start vector is skewed off every world axis so it is unlikely to be orthogonal
            // to the dominant direction. Forty multiplications converge on the main axis.
            e0 = new Vector3(1f, 0.37f, 0.21f).normalized;
            for (int it = 0; it < 40; it++)
            {
                Vector3 m = Mul3(S, e0);
                if (m.sqrMagnitude < 1e-20f) break;
                e0 = m.normalized;
            }
            Vector3 e1 = new Vector3(0.3f, 1f, 0.5f);
            e1 = (e1 - e0 * Vector3.Dot(e1, e0)).normalized;
            for (int it = 0; it < 40; it++)
            {
                Vector3 m = Mul3(S, e1);
                // Projecting e0 out on every step deflates the matrix, so e1 converges on the
                // second axis.
                m -= e0 * Vector3.Dot(m, e0);
                if (m.sqrMagnitude < 1e-20f) break;
                e1 = m.normalized;
            }
            // The extents are the max minus the min of the projections; coincident points give 0
            // for both.
            float a0 = 1e9f, a1 = -1e9f, b0 = 1e9f, b1 = -1e9f;
            foreach (int v in vs)
            {
                Vector3 d = G[v] - cen;
                float p = Vector3.Dot(d, e0), q = Vector3.Dot(d, e1);
                if (p < a0) a0 = p;
                if (p > a1) a1 = p;
                if (q < b0) b0 = q;
                if (q > b1) b1 = q;
            }
            x0 = a1 - a0; x1 = b1 - b0;
        }

        // Starts from the per-vertex lift offsets, then treats each welded island as a rigid piece: rings around a
        // limb bone are scaled about the bone axis until they clear the body, plates are moved out along the mean
        // bone-to-vertex direction, and plates near a ring or cloth carrier follow that carrier's offset instead.
        internal static Vector3[] PushRigid(Vector3[] G, int[] GF, string[] dom, Vector3[] bodyX3, int[] bodyF,
            Dictionary<string, BoneInfo> bones, out int lifted, out float maxCm, out string log,
            out List<PushIsland> islands, string tag = "")
        {
            // LiftOffsets supplies the starting offsets. Islands left as None or Cloth keep them,
            // and lifted and maxCm are recomputed at the end.
            Vector3[] off = LiftOffsets(G, GF, dom, bodyX3, bodyF, bones, out lifted, out maxCm, true);
            // The body BVH serves the outward ray casts below.
            var bvh = new FefSqBvh(bodyX3, bodyF);
            List<int[]> parts = WeldIslands(G, GF);
            islands = new List<PushIsland>();
            var sb = new StringBuilder();
            sb.AppendLine("push-out islands " + tag + ": " + G.Length + " verts, " + parts.Count
                + " islands (RingScaleMax " + RingScaleMax + ", PlateMoveMax " + PlateMoveMaxM
                + " m, follow radius " + FollowRadiusM + " m)");
            var note = new Dictionary<PushIsland, string>();
            var shape = new Dictionary<PushIsland, string>();
            foreach (int[] vs in parts)
            {
                var isl = new PushIsland { Verts = vs, Cls = PushClass.None };
                islands.Add(isl);
                var counts = new Dictionary<string, int>();
                foreach (int v in vs)
                {
                    // Vertices without a dominant bone are counted under "-".
                    string bone = dom[v] ?? "-";
                    int c;
                    counts[bone] = counts.TryGetValue(bone, out c) ? c + 1 : 1;
                }
                var ranked = counts.OrderByDescending(kv => kv.Value).ToList();
                // OrderByDescending is stable, so among bones tied on count the first one met
                // becomes Top.
                isl.Top = ranked[0].Key;
                isl.Dom = string.Join(" ", ranked.Take(3).Select(kv => kv.Key + ":" + (100 * kv.Value / vs.Length) + "%"));
                // limbs counts push bones that each hold at least 12% of the island; in a
                // 100-vertex island a bone needs 12 vertices.
                int limbs = ranked.Count(kv => kv.Value * 100 >= 12 * vs.Length && Array.IndexOf(PushBones, kv.Key) >= 0);

                Vector3 cen = Vector3.zero;
                foreach (int v in vs) cen += G[v];
                cen /= vs.Length;
                // The bounding box is only used in the log.
                Vector3 lo = G[vs[0]], hi = G[vs[0]];
                foreach (int v in vs)
                {
                    lo = Vector3.Min(lo, G[v]);
                    hi = Vector3.Max(hi, G[v]);
                }
                Vector3 ax0;
                float ext0, ext1;
                Pca(G, vs, cen, out ax0, out ext0, out ext1);
                shape[isl] = "ext " + F1(ext0 * 100f) + "x" + F1(ext1 * 100f) + "cm bounds ("
                    + F1(lo.x * 100f) + "," + F1(lo.y * 100f) + "," + F1(lo.z * 100f) + ")-("
                    + F1(hi.x * 100f) + "," + F1(hi.y * 100f) + "," + F1(hi.z * 100f) + ")";

                Vector3 s0, s1;
                // An island stays None when its top bone is not a push bone, has no segment, or
                // the island has under 4 vertices.
                if (Array.IndexOf(PushBones, isl.Top) < 0 || !TrySeg(bones, isl.Top, out s0, out s1) || vs.Length < 4)
                {
                    isl.Cls = PushClass.None;
                    continue;
                }
                // Large pieces spanning three or more push bones become Cloth without ray casts,
                // so their Hits stays null.
                if (limbs >= 3 && vs.Length >= 40)
                {
                    isl.Cls = PushClass.Cloth;
                    continue;
                }

                Vector3 axis = (s1 - s0).normalized;
                // When the axis is nearly vertical, right replaces up so the cross product does
                // not collapse.
                Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 side2 = Vector3.Cross(axis, side);
                var bins = new bool[ProfBins];
                foreach (int v in vs)
                {
                    Vector3 d = G[v] - s0;
                    // Each vertex's angle around the bone axis marks one of the ProfBins sectors.
                    float ang = Mathf.Atan2(Vector3.Dot(d, side2), Vector3.Dot(d, side));
                    bins[Mathf.Clamp((int)((ang + Mathf.PI) / (2f * Mathf.PI) * ProfBins), 0, ProfBins - 1)] = true;
                }
                int cov = bins.Count(x => x);
                // Ring needs 9 or more covered sectors. Otherwise the island is a Plate if its
                // long PCA extent exceeds four times the short one, floored at 5 mm (0.10 > 4*0.02
                // gives Plate); anything else is Cloth.
                isl.Cls = cov >= 9 ? PushClass.Ring
                    : ext0 > 4f * Mathf.Max(ext1, 0.005f) ? PushClass.Plate
                    : PushClass.Cloth;
                note[isl] = " cov " + cov + "/12";

                isl.Hits = new Dictionary<int, float>();
                isl.Feet = new Dictionary<int, Vector3>();
                Vector3 dirSum = Vector3.zero;
                var need = new Dictionary<int, float>();
                foreach (int v in vs)
                {
                    Vector3 b0, b1;
                    // Each vertex is measured against its own dominant bone, not the island's top
                    // bone.
                    if (dom[v] == null || Array.IndexOf(PushBones, dom[v]) < 0 || !TrySeg(bones, dom[v], out b0, out b1)) continue;
                    float len = (b1 - b0).magnitude;
                    Vector3 boneDir = (b1 - b0) / len;
                    float t = Vector3.Dot(G[v] - b0, boneDir) / len;
                    // Only Hips may place the foot beyond the ends of the segment.
                    if (dom[v] != "Hips") t = Mathf.Clamp01(t);
                    Vector3 foot = b0 + t * (b1 - b0);
                    Vector3 r = G[v] - foot;
                    float rl = r.magnitude;
                    // Vertices lying on the bone line have no outward direction and are skipped.
                    if (rl < 0.001f) continue;
                    Vector3 rn = r / rl;
                    // A negative cast means no body hit within 5. need is how far the vertex must
                    // go out to sit LiftClearCm past the body: a hit of 0.05, a 0.5 cm clearance
                    // and rl 0.052 give 0.003 m.
                    float hit = bvh.Cast(foot, rn, 5f);
                    if (hit < 0f) continue;
                    isl.Hits[v] = hit;
                    isl.Feet[v] = foot;
                    dirSum += rn;
                    need[v] = hit + LiftClearCm * 0.01f - rl;
                }

                // With nothing hit, there is nothing to clear, and the island reverts to None.
                if (isl.Hits.Count == 0)
                {
                    isl.Cls = PushClass.None;
                }
                else if (isl.Cls == PushClass.Ring)
                {
                    // The scale centre is the centroid projected onto the bone line.
                    isl.Center = s0 + Vector3.Dot(cen - s0, axis) * axis;
                    float clear = LiftClearCm * 0.01f;
                    float scale = 1f;
                    // Scale grows by Relief until at most 4% of hit vertices stay closer to their
                    // foot than hit plus clearance, or until RingScaleMax is reached. With 50
                    // hits, 2 may stay inside.
                    for (; scale < RingScaleMax; scale += Relief)
                    {
                        int inside = 0;
                        foreach (var h in isl.Hits)
                        {
                            if ((isl.Center + scale * (G[h.Key] - isl.Center) - isl.Feet[h.Key]).magnitude < h.Value + clear) inside++;
                        }
                        if (inside * 100 <= 4 * isl.Hits.Count) break;
                    }
                    isl.Need = scale;
                }
                else
                {
                    // The plate moves along the mean outward direction, or up if those directions
                    // cancel.
                    Vector3 dir = dirSum.sqrMagnitude > 1e-8f ? dirSum.normalized : Vector3.up;
                    var along = new List<float>();
                    foreach (var h in need)
                    {
                        Vector3 out1 = (G[h.Key] - isl.Feet[h.Key]).normalized;
                        // Each need is converted to travel along dir by dividing by the cosine,
                        // floored at 0.3. A need of 0.01 at cosine 0.5 becomes 0.02.
                        along.Add(h.Value / Mathf.Max(0.3f, Vector3.Dot(out1, dir)));
                    }
                    // The 95th percentile keeps a few outliers from setting the move, and negative
                    // values mean no move.
                    float mv = Mathf.Max(0f, Pct(along, 0.95f));
                    if (mv > PlateMoveMaxM)
                    {
                        mv = PlateMoveMaxM;
                        isl.Capped = true;
                    }
                    isl.Move = dir * mv;
                }
            }

            // Rings sharing a top bone all use the largest Need among them, never below 1, so they
            // scale together.
            var ringScale = new Dictionary<string, float>();
            foreach (PushIsland isl in islands)
            {
                if (isl.Cls != PushClass.Ring) continue;
                float cur;
                ringScale[isl.Top] = Mathf.Max(ringScale.TryGetValue(isl.Top, out cur) ? cur : 1f, isl.Need);
            }
            foreach (PushIsland isl in islands)
            {
                if (isl.Cls != PushClass.Ring) continue;
                float f = ringScale[isl.Top];
                if (f >= RingScaleMax - 0.005f)
                {
                    f = RingScaleMax;
                    isl.Capped = true;
                }
                isl.Factor = f;
                // Ring offsets replace the LiftOffsets values for those vertices.
                foreach (int v in isl.Verts) off[v] = isl.Center + f * (G[v] - isl.Center) - G[v];
            }

            // Ring and cloth vertices act as carriers, and cloth carries its LiftOffsets values.
            var carriers = new List<int>();
            foreach (PushIsland isl in islands)
            {
                if (isl.Cls == PushClass.Ring || isl.Cls == PushClass.Cloth) carriers.AddRange(isl.Verts);
            }
            foreach (PushIsland isl in islands)
            {
                if (isl.Cls != PushClass.Plate && isl.Cls != PushClass.Strap) continue;
                Vector3 sum = Vector3.zero;
                int near = 0;
                foreach (int v in isl.Verts)
                {
                    // Each plate vertex looks for its nearest carrier vertex within FollowRadiusM
                    // by brute force over all carriers.
                    float best = FollowRadiusM;
                    int bestIdx = -1;
                    foreach (int c in carriers)
                    {
                        float d = (G[c] - G[v]).magnitude;
                        if (d < best)
                        {
                            best = d;
                            bestIdx = c;
                        }
                    }
                    if (bestIdx >= 0)
                    {
                        sum += off[bestIdx];
                        near++;
                    }
                }
                Vector3 move = isl.Move;
                string why = "own need";
                // If at least half the vertices have a carrier nearby (15 of 30 is enough), the
                // island takes the mean of those carriers' offsets and drops its cap flag.
                if (near * 2 >= isl.Verts.Length)
                {
                    move = sum / near;
                    why = "follows carrier";
                    isl.Capped = false;
                }
                isl.Move = move;
                // The whole island gets one translation, so the plate moves rigidly.
                foreach (int v in isl.Verts) off[v] = move;
                string prev;
                note[isl] = (note.TryGetValue(isl, out prev) ? prev : "") + " move " + F1(move.magnitude * 100f)
                    + "cm (" + why + " " + near + "/" + isl.Verts.Length + ")";
            }

            int listed = 0;
            foreach (PushIsland isl in islands)
            {
                // Only islands with 20 or more vertices are logged, and at most 70 of them.
                if (isl.Verts.Length < 20 || listed >= 70) continue;
                listed++;
                string extra;
                if (!note.TryGetValue(isl, out extra)) extra = "";
                if (isl.Cls == PushClass.Ring)
                {
                    extra += " scale " + isl.Factor.ToString("0.000", CultureInfo.InvariantCulture)
                        + " (own " + isl.Need.ToString("0.000", CultureInfo.InvariantCulture) + ")";
                }
                if (isl.Hits != null && isl.Cls != PushClass.Cloth)
                {
                    int inside = 0;
                    foreach (var h in isl.Hits)
                    {
                        // inside-after counts hit vertices that still lie more than 2 mm short of
                        // the body after their offset.
                        if ((G[h.Key] + off[h.Key] - isl.Feet[h.Key]).magnitude < h.Value - 0.002f) inside++;
                    }
                    extra += " inside-after " + inside + "/" + isl.Hits.Count;
                }
                sb.AppendLine("  isl " + isl.Cls + " n " + isl.Verts.Length + " dom " + isl.Dom + " " + shape[isl]
                    + extra + (isl.Capped ? " CAPPED" : ""));
            }

            // The counters are rebuilt from the final offsets, counting any offset over 1e-5 m.
            lifted = 0;
            maxCm = 0f;
            for (int i = 0; i < off.Length; i++)
            {
                float m = off[i].magnitude;
                if (m > 1e-5f)
                {
                    lifted++;
                    if (m * 100f > maxCm) maxCm = m * 100f;
                }
            }
            log = sb.ToString();
            return off;
        }
    }
}
