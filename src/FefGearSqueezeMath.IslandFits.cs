/*
 * Fits and reports per-island vertex offsets for shoulder and arm parts of a mesh, where G holds
 * rest positions, off holds per-vertex offsets (current position is G + off) and dom names each
 * vertex's bone. Each island is given as an array of vertex indices. Each pass picks islands by
 * vertex count and by the bone most of their vertices carry, then appends one line per island to a
 * text report, scaling distances by 100 for the cm labels. StrapFit (when apply is set),
 * StripRigid and PlateAffine overwrite entries of off in place, so a later pass on the same array
 * sees those changes. StripTxt and SpreadTxt only read. Q, Sample and ClearTxt summarise signed
 * clearances of sampled vertices against a girth surface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    /// <summary>
    /// Mesh math for the shoulder and arm fitting passes, in plain vertex terms: per-island offset
    /// fits (strap segments, rigid strips, linear plates) and text diagnostics of the offsets and
    /// the clearance against a girth surface.
    /// </summary>
    internal static partial class FefGearSqueezeMath
    {
        /// <summary>STRAPFIT: for each island with at least StrapMinVerts vertices that is not in s_asmIsl, is dominated by LeftShoulder or LeftArm and has a diagonal of at least StrapMinDiagCm, builds per-vertex targets and fits one rigid piece and, when the island is longer than StrapSegCm, up to StrapMaxSeg rigid segments between the principal axes of the rest and current shapes. Reports the statistics of each variant and the mean pair-distance change of the segmented variant, and writes that variant into the offsets when apply is set. Returns the report.</summary>
        internal static string StrapFit(Vector3[] G, List<int[]> isl, Vector3[] off, string[] dom, bool apply)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // Nothing is reported, and no offset changes, while either surface is unset.
            if (SurfRace == null || SurfVan == null) return "";
            for (int k = 0; k < isl.Count; k++)
            {
                var vs = isl[k];
                if (vs.Length < StrapMinVerts || s_asmIsl.Contains(k)) continue;
                string dm = Dominant(vs, dom);
                if (dm != "LeftShoulder" && dm != "LeftArm") continue;
                float diag = diagOf(G, vs);
                if (diag < StrapMinDiagCm) continue;
                // s01 is filled per island vertex alongside the targets and is passed on to both
                // the segment fit and the statistics lines.
                Vector3[] targets = StrapTargets(G, vs, off, out float[] s01);
                var P = new Vector3[vs.Length];
                for (int i = 0; i < vs.Length; i++) P[i] = G[vs[i]] + off[vs[i]];
                // diag is compared with the cm-named constants, so it splits on the same scale.
                // For example, diag 25 with StrapSegCm 10 gives ceil(2.5) = 3 segments, clamped to
                // 1..StrapMaxSeg. A zero or negative StrapSegCm forces a single segment.
                int segs = StrapSegCm > 0f ? Mathf.Clamp(Mathf.CeilToInt(diag / StrapSegCm), 1, StrapMaxSeg) : 1;
                var srcb = new Vector3[vs.Length];
                for (int i = 0; i < vs.Length; i++) srcb[i] = G[vs[i]];
                Vector3 srcAxis = PrincipalAxis(srcb);
                Vector3 dstAxis = PrincipalAxis(P);
                // The axis of the current shape is flipped when it points against the rest axis,
                // so both axes run the same way along the island before segments are mapped
                // between them.
                if (Vector3.Dot(srcAxis, dstAxis) < 0f) dstAxis = -dstAxis;
                Vector3[] one = StrapSegments(G, vs, targets, s01, 1, off, srcAxis, dstAxis, out string report0);
                string report1 = report0;
                // With one segment, seg is the same array as the one-piece result and report1
                // keeps report0, so the applied variant is then the single rigid piece.
                Vector3[] seg = segs > 1 ? StrapSegments(G, vs, targets, s01, segs, off, srcAxis, dstAxis, out report1) : one;
                sb.Append("    STRAPFIT island " + k + " n" + vs.Length + " " + dm + " diag " + diag.ToString("0.0", inv) + " cm, " + segs + " segment(s)\n");
                sb.Append("      " + StrapStats(P, s01, "per-vertex now") + "\n      " + StrapStats(one, s01, "one rigid piece") + " |" + report0 + "\n");
                if (segs > 1) sb.Append("      " + StrapStats(seg, s01, segs + " rigid segments") + " |" + report1 + "\n");
                double dsum = 0; int dn = 0;
                // Sparse pair sampling: every third vertex i is paired with j = i+7, i+18, i+29
                // and so on, which bounds the cost on large islands. Pairs whose rest distance is
                // under 1e-4 are skipped so the ratio cannot divide by near zero.
                for (int i = 0; i < vs.Length; i += 3)
                    for (int j = i + 7; j < vs.Length; j += 11)
                    {
                        float e0 = (G[vs[i]] - G[vs[j]]).magnitude, e1 = (seg[i] - seg[j]).magnitude;
                        if (e0 > 1e-4f) { dsum += Math.Abs(e1 / e0 - 1f); dn++; }
                    }
                sb.Append("      shape: mean pair-distance change " + (dn > 0 ? (dsum / dn * 100.0).ToString("0.0", inv) : "-") + " % (applied variant)" + (apply ? " APPLIED" : " dry run") + "\n");
                // Offsets are rewritten relative to rest positions so that G + off equals the
                // chosen variant. With apply false, off is left as it was.
                if (apply) for (int i = 0; i < vs.Length; i++) off[vs[i]] = seg[i] - G[vs[i]];
            }
            return sb.ToString();
        }

        /// <summary>STRIPRIGID: every island of 6 to StripMaxVerts vertices whose dominant bone is a shoulder bone is moved as one rigid piece. Its vertices are matched to the nearest vertices of larger islands; the nearest StripAttachFrac of them (at least three) within StripAttachCm are the attach vertices, and the island takes the mean of their offsets as read before this pass. Islands with fewer than three attach vertices keep their offsets. Returns the report.</summary>
        internal static string StripRigid(Vector3[] G, List<int[]> isl, Vector3[] off, string[] dom)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // isIsl maps each vertex to the index of the island listing it, or -1 if none. A
            // vertex listed by several islands keeps the last one.
            var isIsl = new int[G.Length];
            for (int i = 0; i < isIsl.Length; i++) isIsl[i] = -1;
            for (int k = 0; k < isl.Count; k++) foreach (var v in isl[k]) isIsl[v] = k;
            // Attach offsets are read from this snapshot, so an island moved earlier in the loop
            // does not feed the islands handled after it.
            var res = (Vector3[])off.Clone();
            for (int k = 0; k < isl.Count; k++)
            {
                var vs = isl[k];
                if (vs.Length < 6 || vs.Length > StripMaxVerts) continue;
                var votes = new Dictionary<string, int>();
                foreach (var v in vs) { votes.TryGetValue(dom[v], out int c0); votes[dom[v]] = c0 + 1; }
                string dm = ""; int dn = -1;
                // The island's bone is the most common dom entry. Ties go to whichever key the
                // dictionary yields first.
                foreach (var kv in votes) if (kv.Value > dn) { dn = kv.Value; dm = kv.Key; }
                if (!GirthShoulderBones.Contains(dm)) continue;
                var nearest = new List<KeyValuePair<float, int>>();
                var nsrc = new int[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    Vector3 p = G[vs[i]];
                    float bd = 1e9f; int bi = -1;
                    // Brute-force nearest search over all vertices, limited to islands strictly
                    // larger than this one. If none qualifies, bi stays -1 and the distance stays
                    // huge, so the vertex is never used as an attach vertex.
                    for (int j = 0; j < G.Length; j++)
                    {
                        int ki = isIsl[j];
                        if (ki < 0 || ki == k || isl[ki].Length <= vs.Length) continue;
                        float d = (G[j] - p).sqrMagnitude;
                        if (d < bd) { bd = d; bi = j; }
                    }
                    nsrc[i] = bi;
                    // The distance is stored scaled by 100 to match StripAttachCm, together with
                    // the island-local vertex index so the match can be found after sorting.
                    nearest.Add(new KeyValuePair<float, int>(Mathf.Sqrt(bd) * 100f, i));
                }
                nearest.Sort((x, y) => x.Key.CompareTo(y.Key));
                // Example: 40 vertices with StripAttachFrac 0.25 gives 10 candidates, while 8
                // vertices gives max(3, 2) = 3.
                int nat = Mathf.Max(3, Mathf.RoundToInt(vs.Length * StripAttachFrac));
                Vector3 rigid = Vector3.zero; int attn = 0; float gmax = 0f;
                for (int i = 0; i < nat && i < nearest.Count; i++)
                {
                    // The list is sorted ascending, so once one candidate exceeds StripAttachCm,
                    // all later ones do too.
                    if (nearest[i].Key > StripAttachCm) continue;
                    int src = nsrc[nearest[i].Value];
                    if (src < 0) continue;
                    rigid += res[src]; attn++; gmax = Mathf.Max(gmax, nearest[i].Key);
                }
                if (attn < 3) { sb.Append("    STRIPRIGID island " + k + " n" + vs.Length + " " + dm + " not attached (best gap " + (nearest.Count > 0 ? nearest[0].Key.ToString("0.0", inv) : "-") + " cm), kept\n"); continue; }
                rigid /= attn;
                // The island's own mean offset is computed only for the report line.
                Vector3 own = Vector3.zero;
                foreach (var v in vs) own += off[v];
                own /= vs.Length;
                // Every vertex gets the same offset, so the island translates as a unit and keeps
                // its rest shape.
                foreach (var v in vs) off[v] = rigid;
                sb.Append("    STRIPRIGID island " + k + " n" + vs.Length + " " + dm + " own mean offset " + (own.magnitude * 100f).ToString("0.0", inv) + " cm -> rigid " + (rigid.magnitude * 100f).ToString("0.0", inv) + " cm from " + attn + " attach vertices (gap up to " + gmax.ToString("0.0", inv) + " cm)\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// For each island of at least three vertices whose majority bone contains Shoulder, Arm,
        /// Spine2 or Spine1, reports the rest centre, the bounding-box diagonal at rest and after
        /// offsets, the mean offset, and the distance to the nearest vertex of any other island at
        /// rest and after offsets.
        /// </summary>
        internal static string StripTxt(Vector3[] G, int[][] isl, Vector3[] off, string[] dom)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            var isIsl = new int[G.Length];
            for (int i = 0; i < isIsl.Length; i++) isIsl[i] = -1;
            for (int k = 0; k < isl.Length; k++) foreach (var v in isl[k]) isIsl[v] = k;
            var surf = new List<int>();
            // surf collects every vertex that belongs to some island. It is the candidate set for
            // the stand-off search.
            for (int i = 0; i < G.Length; i++) if (isIsl[i] >= 0) surf.Add(i);
            for (int k = 0; k < isl.Length; k++)
            {
                var vs = isl[k];
                if (vs.Length < 3) continue;
                var votes = new Dictionary<string, int>();
                // olo and slo start at +1e9 and ohi and shi at -1e9, so the first vertex sets each
                // bound.
                Vector3 cen = Vector3.zero, olo = new Vector3(1e9f, 1e9f, 1e9f), ohi = -olo, slo = olo, shi = -olo;
                Vector3 sumOff = Vector3.zero;
                foreach (var v in vs)
                {
                    votes.TryGetValue(dom[v], out int c0);
                    votes[dom[v]] = c0 + 1;
                    cen += G[v];
                    Vector3 p = G[v] + off[v];
                    olo = Vector3.Min(olo, G[v]); ohi = Vector3.Max(ohi, G[v]); slo = Vector3.Min(slo, p); shi = Vector3.Max(shi, p);
                    sumOff += off[v];
                }
                string dm = ""; int dn = -1;
                foreach (var kv in votes) if (kv.Value > dn) { dn = kv.Value; dm = kv.Key; }
                if (!(dm.Contains("Shoulder") || dm.Contains("Arm") || dm.Contains("Spine2") || dm.Contains("Spine1"))) continue;
                cen /= vs.Length;
                sumOff /= vs.Length;
                // About 60 vertices are sampled. For example, 300 vertices gives stride 5 and 60
                // samples, but 100 vertices gives 100/60 = 1 and all 100 are sampled. cnt is
                // always at least one because the island has at least three vertices.
                int stride = Mathf.Max(1, vs.Length / 60);
                float sm = 0f, ss = 0f, mx = 0f, MX = 0f;
                int cnt = 0;
                for (int si = 0; si < vs.Length; si += stride)
                {
                    int v = vs[si];
                    float bd = 1e9f, bs = 1e9f;
                    Vector3 rw = G[v], rs = G[v] + off[v];
                    // Each sample is measured against the other islands twice: rest against rest,
                    // and offset against offset. If no other island exists, both distances stay
                    // near 1e9 before scaling.
                    foreach (var j in surf)
                    {
                        if (isIsl[j] == k) continue;
                        float a = (G[j] - rw).sqrMagnitude;
                        if (a < bd) bd = a;
                        float b = (G[j] + off[j] - rs).sqrMagnitude;
                        if (b < bs) bs = b;
                    }
                    bd = Mathf.Sqrt(bd) * 100f; bs = Mathf.Sqrt(bs) * 100f;
                    sm += bd; ss += bs; mx = Mathf.Max(mx, bd); MX = Mathf.Max(MX, bs);
                    cnt++;
                }
                // The length figure is the diagonal of the axis-aligned bounding box, not a
                // measured length along the strip.
                sb.Append("    STRIP island " + k + " n" + vs.Length + " dom " + dm + " centre cm (" + (cen.x * 100f).ToString("0", inv) + "," + (cen.y * 100f).ToString("0", inv) + "," + (cen.z * 100f).ToString("0", inv) + ") | length cm " + ((ohi - olo).magnitude * 100f).ToString("0.0", inv) + " -> " + ((shi - slo).magnitude * 100f).ToString("0.0", inv) + " | mean offset cm " + (sumOff.magnitude * 100f).ToString("0.0", inv) + " (" + (sumOff.x * 100f).ToString("0.0", inv) + "," + (sumOff.y * 100f).ToString("0.0", inv) + "," + (sumOff.z * 100f).ToString("0.0", inv) + ") | stand-off from other islands mean " + (sm / cnt).ToString("0.0", inv) + " -> " + (ss / cnt).ToString("0.0", inv) + " max " + mx.ToString("0.0", inv) + " -> " + MX.ToString("0.0", inv) + " cm\n");
            }
            return sb.ToString();
        }

        /// <summary>PLATEAFFINE: for each island of PlateMinVerts to PlateMaxVerts vertices dominated by a shoulder or upper-arm bone, fits a linear map from the centred rest positions to the centred current positions by ridged normal equations (the ridge is PlateRidge times the mean diagonal of the rest covariance, weighted by the island's scale ratio on the target side) and replaces the per-vertex offsets with the mapped ones. Reports the change and the scale ratio.</summary>
        internal static string PlateAffine(Vector3[] G, List<int[]> isl, Vector3[] off, string[] dom)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            for (int k = 0; k < isl.Count; k++)
            {
                var vs = isl[k];
                if (vs.Length < PlateMinVerts || vs.Length > PlateMaxVerts) continue;
                var votes = new Dictionary<string, int>();
                foreach (var v in vs) { votes.TryGetValue(dom[v], out int c0); votes[dom[v]] = c0 + 1; }
                string dm = ""; int dn = -1;
                foreach (var kv in votes) if (kv.Value > dn) { dn = kv.Value; dm = kv.Key; }
                // shoulder and upper-arm islands only
                if (!(dm.Contains("Shoulder") || (dm.Contains("Arm") && !dm.Contains("ForeArm")))) continue;
                // G0 is the rest centroid and T the current centroid. Both shapes are centred so
                // that only the linear part is fitted.
                Vector3 G0 = Vector3.zero, T = Vector3.zero;
                foreach (var v in vs) { G0 += G[v]; T += G[v] + off[v]; }
                G0 /= vs.Length; T /= vs.Length;
                var CG = new float[3, 3]; var CT = new float[3, 3];
                double e0 = 0.0, e1 = 0.0;
                foreach (var v in vs)
                {
                    Vector3 a = G[v] - G0, b = G[v] + off[v] - T;
                    e0 += a.sqrMagnitude; e1 += b.sqrMagnitude;
                    // CG accumulates the sum of a·aᵀ and CT the sum of b·aᵀ. These are the normal
                    // equations of the least-squares map with M·a ≈ b.
                    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { CG[i, j] += a[i] * a[j]; CT[i, j] += b[i] * a[j]; }
                }
                // scale is the ratio of the RMS spread about the centroid, current over rest. A
                // degenerate island with e0 near zero uses 1.
                float scale = e0 > 1e-12 ? (float)Math.Sqrt(e1 / e0) : 1f;
                float ridge = PlateRidge * (CG[0, 0] + CG[1, 1] + CG[2, 2]) / 3f + 1e-12f;
                var X = Matrix4x4.identity; var Yt = Matrix4x4.identity;
                // Only the upper 3×3 block is filled. The fourth row and column stay identity, so
                // the 4×4 inverse carries the 3×3 inverse. Adding ridge·scale on the target side
                // pulls M towards uniform scaling by scale as the ridge grows, rather than towards
                // zero.
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { X[i, j] = CG[i, j] + (i == j ? ridge : 0f); Yt[i, j] = CT[i, j] + (i == j ? ridge * scale : 0f); }
                var M = Yt * X.inverse;
                float rms = 0f, mx = 0f;
                foreach (var v in vs)
                {
                    Vector3 a = G[v] - G0;
                    // Centred rest positions are mapped by the 3×3 part of M and placed around T.
                    // The rest centred positions sum to zero, so the island's current centroid is
                    // unchanged.
                    Vector3 nt = T + new Vector3(M.m00 * a.x + M.m01 * a.y + M.m02 * a.z, M.m10 * a.x + M.m11 * a.y + M.m12 * a.z, M.m20 * a.x + M.m21 * a.y + M.m22 * a.z) - G[v];
                    float d = (nt - off[v]).magnitude;
                    rms += d * d; mx = Mathf.Max(mx, d);
                    off[v] = nt;
                }
                sb.Append("    PLATEAFFINE island " + k + " n" + vs.Length + " " + dm + " change from per-vertex rms " + (Mathf.Sqrt(rms / vs.Length) * 100f).ToString("0.0", inv) + " max " + (mx * 100f).ToString("0.0", inv) + " cm, mean scale " + scale.ToString("0.00", inv) + "\n");
            }
            return sb.ToString();
        }

        /// <summary>SPREAD: for each island of at least six vertices dominated by a shoulder or arm bone, fits a rotation about the centroids (no scale) from the rest positions to the current positions, and reports the mean offset, the spread of the per-vertex offsets, the residual of the rigid fit and the rotation angle. Pairs of such islands whose centres lie within 15 cm are reported with the difference of their mean offsets.</summary>
        internal static string SpreadTxt(Vector3[] G, int[][] isl, Vector3[] off, string[] dom)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            var cents = new List<int>();
            var cen = new Dictionary<int, Vector3>();
            var offc = new Dictionary<int, Vector3>();
            for (int k = 0; k < isl.Length; k++)
            {
                var vs = isl[k];
				if (vs.Length < 6) continue;
                var votes = new Dictionary<string, int>();
                foreach (var v in vs) { votes.TryGetValue(dom[v], out int c0); votes[dom[v]] = c0 + 1; }
                string dm = ""; int dn = -1;
                foreach (var kv in votes) if (kv.Value > dn) { dn = kv.Value; dm = kv.Key; }
                if (!(dm.Contains("Shoulder") || dm.Contains("Arm"))) continue;
                // C is the current centroid. The rotation is fitted between positions centred on
                // G0 and on C, so the mean offset is left out of it.
                Vector3 G0 = Vector3.zero, off0 = Vector3.zero, C = Vector3.zero;
                foreach (var v in vs) { G0 += G[v]; off0 += off[v]; }
                G0 /= vs.Length; off0 /= vs.Length; C = G0 + off0;
                float var0 = 0f, sd = 0f;
                foreach (var v in vs)
                {
                    float d = (off[v] - off0).magnitude;
                    var0 += d * d; sd = Mathf.Max(sd, d);
                }
                // S accumulates the rest-to-current cross-covariance of the centred positions,
                // summed over g·tᵀ.
                double Sxx = 0, Sxy = 0, Sxz = 0, Syx = 0, Syy = 0, Syz = 0, Szx = 0, Szy = 0, Szz = 0;
                foreach (var v in vs)
                {
                    Vector3 g = G[v] - G0, t = G[v] + off[v] - C;
                    Sxx += g.x * t.x; Sxy += g.x * t.y; Sxz += g.x * t.z;
                    Syx += g.y * t.x; Syy += g.y * t.y; Syz += g.y * t.z;
                    Szx += g.z * t.x; Szy += g.z * t.y; Szz += g.z * t.z;
                }
                // This symmetric 4×4 matrix is built from S. Its eigenvector with the largest
                // eigenvalue is the unit quaternion, ordered w, x, y, z, of the least-squares
                // rotation from g to t.
                var mm = new double[4, 4] { { Sxx + Syy + Szz, Syz - Szy, Szx - Sxz, Sxy - Syx }, { Syz - Szy, Sxx - Syy - Szz, Sxy + Syx, Szx + Sxz }, { Szx - Sxz, Sxy + Syx, -Sxx + Syy - Szz, Syz + Szy }, { Sxy - Syx, Szx + Sxz, Syz + Szy, -Sxx - Syy + Szz } };
                // The sum of absolute entries bounds every eigenvalue's magnitude. Adding emax·q
                // in the iteration shifts all eigenvalues to be non-negative, so plain power
                // iteration converges to the largest eigenvalue instead of the largest in
                // magnitude.
                double emax = 0; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) emax += Math.Abs(mm[i, j]);
                emax += 1e-9;
                // The start vector is slightly off the identity rotation, so it is unlikely to be
                // orthogonal to the wanted eigenvector.
                var q = new double[4] { 1, 0.01, 0.02, 0.03 };
                // A fixed 80 steps with no convergence test. Each step normalises the vector.
                for (int it = 0; it < 80; it++)
                {
                    var y = new double[4];
                    for (int i = 0; i < 4; i++) { y[i] = emax * q[i]; for (int j = 0; j < 4; j++) y[i] += mm[i, j] * q[j]; }
                    double n = Math.Sqrt(y[0] * y[0] + y[1] * y[1] + y[2] * y[2] + y[3] * y[3]);
                    for (int i = 0; i < 4; i++) q[i] = y[i] / n;
                }
                // Unity's constructor takes x, y, z, w, so q[0] is passed last as w.
                var Q = new Quaternion((float)q[1], (float)q[2], (float)q[3], (float)q[0]);
                float ang = Quaternion.Angle(Quaternion.identity, Q);
                float rms = 0f, mx = 0f;
                foreach (var v in vs)
                {
                    Vector3 nt = C + Q * (G[v] - G0);
                    float d = (nt - (G[v] + off[v])).magnitude;
                    rms += d * d; mx = Mathf.Max(mx, d);
                }
                // Pairs are judged by rest centroids, while their difference is taken between mean
                // offsets.
                cents.Add(k); cen[k] = G0; offc[k] = off0;
                sb.Append("    SPREAD island " + k + " n" + vs.Length + " dom " + dm + " mean offset cm (" + (off0.x * 100f).ToString("0.0", inv) + "," + (off0.y * 100f).ToString("0.0", inv) + "," + (off0.z * 100f).ToString("0.0", inv) + ") | per-vertex offset spread rms " + (Mathf.Sqrt(var0 / vs.Length) * 100f).ToString("0.0", inv) + " max " + (sd * 100f).ToString("0.0", inv) + " | rigid-fit residual rms " + (Mathf.Sqrt(rms / vs.Length) * 100f).ToString("0.0", inv) + " max " + (mx * 100f).ToString("0.0", inv) + " rot " + ang.ToString("0", inv) + " deg\n");
            }
            // Each pair of qualifying islands is tested once. Only pairs whose rest centres lie
            // within 15 cm produce a SPREADPAIR line.
            for (int a = 0; a < cents.Count; a++)
                for (int b = a + 1; b < cents.Count; b++)
                {
                    float sep = (cen[cents[a]] - cen[cents[b]]).magnitude * 100f;
                    if (sep > 15f) continue;
                    sb.Append("    SPREADPAIR " + cents[a] + "-" + cents[b] + " centres " + sep.ToString("0.0", inv) + " cm apart, mean offsets differ " + ((offc[cents[a]] - offc[cents[b]]).magnitude * 100f).ToString("0.0", inv) + " cm\n");
                }
            return sb.ToString();
        }

        /// <summary>
        /// Nearest-rank quantile, which sorts the caller's list in place. For example, 5 values
        /// with q 0.25 give floor(0.25·4 + 0.5) = 1, the second smallest. An empty list yields 0.
        /// </summary>
        internal static float Q(List<float> a, float q)
        {
            if (a.Count == 0) return 0f;
            a.Sort();
            return a[Mathf.Clamp(Mathf.FloorToInt(q * (a.Count - 1) + 0.5f), 0, a.Count - 1)];
        }

        /// <summary>
        /// Evenly strided subset of at most max entries. When no thinning is needed, the same list
        /// instance is returned. For example, 10 items with max 4 gives step 2.5 and indices 0, 2,
        /// 5, 7.
        /// </summary>
        internal static List<int> Sample(List<int> vs, int max)
        {
            if (vs.Count <= max) return vs;
            var r = new List<int>();
            float st = (float)vs.Count / max;
            for (int i = 0; i < max; i++) r.Add(vs[Mathf.Min(vs.Count - 1, (int)(i * st))]);
            return r;
        }

        /// <summary>
        /// Measures signed distance from the girth surface at each sampled vertex, at rest plus
        /// shift plus its offset (or no offset when off is null). It reports the minimum and two
        /// quantiles, each scaled by 100.
        /// </summary>
        internal static string ClearTxt(GirthSurface s, Vector3[] G, List<int> smp, Vector3[] off, Vector3 shift)
        {
            if (s == null) return "n/a";
            var v = new List<float>();
            foreach (var i in smp)
            {
                v.Add(s.Signed(G[i] + shift + (off != null ? off[i] : Vector3.zero), out _) * 100f);
            }
            // With an empty sample, the minimum stays at 1e9 while both quantiles report 0.
            float mn = 1e9f;
            foreach (var x in v) mn = Mathf.Min(mn, x);
            // Fall is the quantile printed under the q25 label. Q sorts v, but that happens only
            // after the minimum has been taken.
            return "min " + mn.ToString("0.0") + " q25 " + Q(v, Fall).ToString("0.0") + " med " + Q(v, 0.5f).ToString("0.0");
        }
    }
}
