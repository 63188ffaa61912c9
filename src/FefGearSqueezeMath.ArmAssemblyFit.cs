using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        // per arm piece: centroids, principal directions, and the rotation and uniform scale that best map the
        // vanilla verts onto their per-vertex shifted positions; then per bone group the ring fit and, with apply,
        // the radius rule that rewrites the offsets of that group.
        internal static string ArmPieces(Vector3[] G, List<int[]> isl, Vector3[] off, string[] dom,
            Dictionary<string, GirthPair> pairs, bool apply, bool measure)
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            Func<float, string> F1 = ep => ep.ToString("0.0", ci);
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (string side in new[] { "Left", "Right" })
            {
                // a piece is an island outside any assembly, with enough verts, whose dominant bone is its arm, forearm or hand
                List<int> arms = new List<int>();
                Dictionary<int, string> armBone = new Dictionary<int, string>();
                for (int k = 0; k < isl.Count; k++)
                {
                    // s_asmIsl is filled by AssemblyFit, so AssemblyFit has to run first for its
                    // islands to be kept out of the arm pieces here.
                    if (s_asmIsl.Contains(k) || isl[k].Length < ArmMinVerts) continue;
                    string dm = Dominant(isl[k], dom);
                    // A piece is kept only if the most common skinning bone over its verts is this
                    // side's arm, forearm or hand.
                    if (dm != side + "Arm" && dm != side + "ForeArm" && dm != side + "Hand") continue;  // hand verts count toward their forearm
                    arms.Add(k); armBone[k] = dm;
                }
                // per piece: centroids, principal directions vanilla and after the per-vertex shift
                Dictionary<int, Vector3[]> cen = new Dictionary<int, Vector3[]>();
                Dictionary<int, Quaternion> rots = new Dictionary<int, Quaternion>();
                Dictionary<int, float> scl = new Dictionary<int, float>();
                if (measure)
                {
                    foreach (int i in arms)
                    {
                        int[] ie = isl[i];
                        List<Vector3> vvan = new List<Vector3>(), vmod = new List<Vector3>();
                        Vector3 ca = Vector3.zero, cm = Vector3.zero;
                        // vvan and vmod hold the same positions as P and Q below, but not centred,
                        // because PrincAxis takes them as they are.
                        foreach (int v in ie) { ca += G[v]; cm += G[v] + off[v]; vvan.Add(G[v]); vmod.Add(G[v] + off[v]); }
                        ca /= ie.Length; cm /= ie.Length;
                        Vector3 dA = PrincAxis(vvan, out float lA, out float wA), dM = PrincAxis(vmod, out float lM, out float wM);
                        // best similarity fit, centroids matched: rotation that aligns the vertex offset cloud in vanilla
                        // coordinates, then the uniform scale along the rotated centred offsets (closed form, no search)
                        List<Vector3> P = new List<Vector3>(), Q = new List<Vector3>();
                        double den = 0;
                        foreach (int v in ie) { P.Add(G[v] - ca); Q.Add(G[v] + off[v] - cm); den += (G[v] - ca).sqrMagnitude; }
                        Quaternion rot = HornRot(P, Q);
                        double num = 0;
                        for (int k = 0; k < P.Count; k++) num += Vector3.Dot(Q[k], rot * P[k]);
                        // Least-squares uniform scale for a fixed rotation, sum Q·(rot P) over sum
                        // |P|². If every Q equals 1.1 × rot P, this gives 1.1. When all verts
                        // coincide, den is near zero and the scale falls back to 1.
                        float sc = den > 1e-12 ? (float)(num / den) : 1f;
                        double rs = 0; float rm = 0;
                        // The residual is measured against the per-vertex target G+off, so rms and
                        // max show how far the piece bends away from a rigid scaled move.
                        for (int k = 0; k < P.Count; k++) { Vector3 r = cm + sc * (rot * P[k]) - (G[ie[k]] + off[ie[k]]); float rl = r.magnitude; rs += rl * rl; rm = Mathf.Max(rm, rl); }
                        rots[i] = rot; scl[i] = sc;
                        // cm − ca equals the mean of off over the piece.
                        Vector3 mofs = cm - ca;
                        cen[i] = new[] { ca, mofs };
                        // angle of the principal direction to the bone axis, before and after the per-vertex shift
                        string pn = armBone[i] == side + "Hand" ? side + "ForeArm" : armBone[i];
                        // The sign of a principal direction is arbitrary, so the smaller angle to
                        // ±axis is used. That keeps the result between 0 and 90 degrees.
                        string dev = pairs.TryGetValue(pn, out var q)
                            ? " angle to bone axis before " + F1(Mathf.Min(Vector3.Angle(dA, q.Axis), Vector3.Angle(-dA, q.Axis))) + " after " + F1(Mathf.Min(Vector3.Angle(dM, q.Axis), Vector3.Angle(-dM, q.Axis))) + " deg" : "";
                        // under the body surface?
                        int under = 0; float worst = 0f;
                        if (SurfRace != null)
                            foreach (int v in ie) { float s = SurfRace.Signed(G[v] + off[v], out _); if (s < 0f) { under++; worst = Mathf.Min(worst, s); } }
                        // how far the verts sit off the garment (median signed distance, vanilla, van surface)
                        float med = 0f;
                        if (SurfVan != null)
                        {
                            List<float> sg = new List<float>();
                            foreach (int v in ie) sg.Add(SurfVan.Signed(G[v], out _));
                            // For an even count this takes the upper of the two middle values.
                            // With 4 values it takes index 2.
                            sg.Sort(); med = sg[sg.Count / 2];
                        }
                        // the same on the race garment surface
                        float medR = 0f;
                        if (SurfRace != null)
                        {
                            List<float> sg = new List<float>();
                            foreach (int v in ie) sg.Add(SurfRace.Signed(G[v] + off[v], out _));
                            sg.Sort(); medR = sg[sg.Count / 2];
                        }
                        b.Append("    ARMPIECE " + side + " island " + i + " n" + ie.Length + " dom " + armBone[i] + " vanilla L " + F1(lA*100) + " W " + F1(wA*100) +
                            " cm, after per-vertex L " + F1(lM*100) + " W " + F1(wM*100) + dev +
                            " | bend: similarity-fit residual rms " + F1(Mathf.Sqrt((float)(rs / ie.Length)) * 100) + " max " + F1(rm * 100) + " cm, rot " + F1(Quaternion.Angle(Quaternion.identity, rot)) + " deg, scale " + sc.ToString("0.00", ci) +
                            " | mean offset " + F1(mofs.magnitude*100) + " cm | under race body " + under + " verts worst " + F1(-worst*100) + " cm" +
                            " | median clearance van " + F1(med*100) + " race " + F1(medR*100) + " cm\n");
                    }
                    // pairwise, for pieces whose centres lie within 15 cm: how far their mean offsets, rotations and scales differ
                    for (int x = 0; x < arms.Count; x++)
                    for (int w = x + 1; w < arms.Count; w++)
                    {
                        int ix = arms[x], iw = arms[w];
                        // The distance uses the vanilla centroids, converted to cm, so the 15 cm
                        // test ignores the shift.
                        float dCentres = (cen[ix][0] - cen[iw][0]).magnitude * 100;
                        if (dCentres > 15) continue;
                        b.Append("    ARMPAIR " + side + " " + ix + "-" + iw + " centres " + F1(dCentres) + " cm apart, mean offsets differ " +
                            F1((cen[ix][1] - cen[iw][1]).magnitude * 100) + " cm, rotations differ " + F1(Quaternion.Angle(rots[ix], rots[iw])) +
                            " deg, scales " + scl[ix].ToString("0.00", ci) + " vs " + scl[iw].ToString("0.00", ci) + "\n");
                    }
                }
                // per bone: the pieces of that bone, hand pieces joining the forearm, fitted together as one group
                foreach (string un in new[] { "Arm", "ForeArm" })
                {
                    List<int> ie = new List<int>();
                    List<int> ids = new List<int>();
                    string bone = side + un;
                    // Pieces wider than ArmMaxDiagCm still get an ARMPIECE line but are left out
                    // of the group fit and the rule.
                    foreach (int i in arms) if (armBone[i] == bone && diagOf(G, isl[i]) <= ArmMaxDiagCm) { ids.Add(i); ie.AddRange(isl[i]); }
                    // The Arm group never takes hand pieces. Hand pieces go into the forearm group
                    // and use the forearm pair.
                    if (un == "ForeArm") foreach (int i in arms) if (armBone[i] == side+"Hand" && diagOf(G, isl[i]) <= ArmMaxDiagCm) { ids.Add(i); ie.AddRange(isl[i]); }
                    // A group with no verts or no pair is only reported, and its offsets are left
                    // as they are.
                    if (ie.Count == 0 || !pairs.TryGetValue(bone, out var p)) { b.Append("    ARMGROUP " + bone + ": " + (ie.Count==0?"no island":"no pair") + "\n"); continue; }
                    float[] f = ArmSolve(ie, G, off, p, 0f);
                    float cl = Mathf.Clamp(f[5], ArmSaMin, ArmSaMax);
                    // Clamping f[5] into [ArmSaMin, ArmSaMax] triggers a second solve with the
                    // clamped value. The solve is repeated only when the clamp actually changed
                    // the value.
                    if (!Mathf.Approximately(cl, f[5])) f = ArmSolve(ie, G, off, p, cl);
                    double rr = 0; float wd = 0f;
                    var nn = new Vector3[ie.Count];
                    // nn holds the fitted offsets for the report only. off is never written from
                    // the fit.
                    for (int k = 0; k < ie.Count; k++) { int v = ie[k]; Vector3 n = ArmApply(f, p, G[v]); nn[k] = n - G[v]; Vector3 d = n - (G[v] + off[v]); float l = d.magnitude; rr += l * l; wd = Mathf.Max(wd, l); }
                    int su = 0, sv = 0; float pen = 0f, pnw = 0f;
                    if (SurfRace != null)
                    {
                        for (int k = 0; k < ie.Count; k++)
                        {
                            float sA = SurfRace.Signed(G[ie[k]] + off[ie[k]], out _);
                            float sB = SurfRace.Signed(G[ie[k]] + nn[k], out _);
                            // A negative signed distance means the point is under the race
                            // surface. pen and pnw keep the most negative value.
                            if (sA < 0f) { su++; pen = Mathf.Min(pen, sA); }
                            if (sB < 0f) { sv++; pnw = Mathf.Min(pnw, sB); }
                        }
                    }
                    System.Text.StringBuilder bb = new System.Text.StringBuilder();
                    foreach (int i in ids) bb.Append(" " + i + "(n" + isl[i].Length + ")");
                    b.Append("    ARMGROUP " + bone + ": " + ids.Count + " islands," + bb + ", " + ie.Count + " verts | ring scale " + f[3].ToString("0.00",ci)+" + "+f[4].ToString("0.00",ci)+"/m, along "+f[5].ToString("0.00",ci)+", shift " + F1(new Vector3(f[0],f[1],f[2]).magnitude*100) + " cm (vs ring-centre shift " + F1(p.D.magnitude*100) + ") | change from per-vertex rms " + F1(Mathf.Sqrt((float)(rr / ie.Count)) * 100) + " max " + F1(wd * 100) + " cm | under race body per-vertex " + su + " worst " + F1(-pen * 100) + " -> fit " + sv + " worst " + F1(-pnw * 100) + " cm | " + (apply ? "fit is a diagnostic, rule applied" : "dry run") + "\n");
                    if (apply)
                    {
                        // per vertex, along its radial direction from the bone axis: the offset is the ring-centre shift
                        // plus the race profile radius minus the van profile radius at that vertex's station, never negative
                        double rs = 0; float mx = 0f, mr = 0f, mv = 0f;
                        for (int k = 0; k < ie.Count; k++)
                        {
                            int v = ie[k];
                            // pc is the radial part of the vertex position with the along-axis
                            // part removed. This treats p.Axis as unit length.
                            Vector3 dir = G[v] - p.VanCentre, pc = dir - p.Axis * Vector3.Dot(dir, p.Axis);
                            float rd = pc.magnitude;
                            // The station is the position along the bone as a fraction of VLen. A
                            // vertex 0.15 m from VHead on a 0.30 m bone gets 0.5. The floor on
                            // VLen avoids dividing by zero.
                            float st = Vector3.Dot(G[v] - p.VHead, p.Axis) / Mathf.Max(p.VLen, 1e-4f);
                            float a = ProfAt(p.VProf, st), c = ProfAt(p.RProf, st);
                            // A profile value that is near zero falls back to the pair's single
                            // radius.
                            if (a <= 1e-4f) a = p.Van.R; if (c <= 1e-4f) c = p.Race.R;
                            // The radial term only ever pushes outward. Where the race profile is
                            // thinner, dr is 0. With van 0.04 and race 0.05, dr is 0.01 ×
                            // ArmRadiusMix.
                            float dr = Mathf.Max(0f, c - a) * ArmRadiusMix;
                            mr += c; mv += a;
                            // A vertex lying on the axis has no radial direction, so it gets only
                            // the ring-centre shift.
                            Vector3 rad = rd > 1e-4f ? pc / rd : Vector3.zero;
                            Vector3 n = p.D + rad * dr;
                            Vector3 d = n - off[v]; float l = d.magnitude;
                            rs += l * l; mx = Mathf.Max(mx, l);
                            // This replaces the offset outright. The per-vertex value is kept only
                            // for the change statistics.
                            off[v] = n;
                        }
                        b.Append("    ARMRULE " + bone + ": radius grows by (race - van) at each station, mean van " + F1(mv / ie.Count * 100) + " race " + F1(mr / ie.Count * 100) + " cm, change from per-vertex rms " + F1(Mathf.Sqrt((float)(rs / ie.Count)) * 100) + " max " + F1(mx * 100) + " cm\n");
                    }
                }
            }
            return b.ToString();
        }

        // Horn's closed-form rotation, point set P onto Q about the origin (centroids already removed),
        // largest eigenvector of Horn's 4x4, by power iteration with the matrix made positive semidefinite
        // by adding the sum of its absolute entries times the identity
        private static Quaternion HornRot(List<Vector3> P, List<Vector3> Q)
        {
            double sxx = 0, sxy = 0, sxz = 0, syx = 0, syy = 0, syz = 0, szx = 0, szy = 0, szz = 0;
            for (int i = 0; i < P.Count; i++)
            {
                Vector3 a = P[i], b = Q[i];
                sxx += a.x * b.x; sxy += a.x * b.y; sxz += a.x * b.z;
                syx += a.y * b.x; syy += a.y * b.y; syz += a.y * b.z;
                szx += a.z * b.x; szy += a.z * b.y; szz += a.z * b.z;
            }
            double[,] N = {
                { sxx + syy + szz, syz - szy, szx - sxz, sxy - syx },
                { syz - szy, sxx - syy - szz, sxy + syx, szx + sxz },
                { szx - sxz, sxy + syx, -sxx + syy - szz, syz + szy },
                { sxy - syx, szx + sxz, syz + szy, -sxx - syy + szz } };
            // The sum of absolute entries bounds every eigenvalue of N. Adding it along the
            // diagonal makes all eigenvalues non-negative, so power iteration converges to N's
            // largest eigenvalue and not to its largest in magnitude.
            double tr = 0; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) tr += System.Math.Abs(N[i, j]);
            // The tiny extra keeps the shift positive. When N is all zero, w never becomes zero
            // and m cannot be zero.
            tr += 1e-9;
            // The start is slightly off identity so it is not orthogonal to the dominant
            // eigenvector. With N all zero it stays here, which is a rotation of about 4 degrees.
            double[] v = { 1, 0.01, 0.02, 0.03 };
            // The loop runs a fixed 120 iterations with no convergence test. Eigenvalues that are
            // close together converge slowly.
            for (int iter = 0; iter < 120; iter++)
            {
                double[] w = new double[4];
                for (int i = 0; i < 4; i++)
                {
                    w[i] = tr * v[i];
                    for (int j = 0; j < 4; j++) w[i] += N[i, j] * v[j];
                }
                double m = System.Math.Sqrt(w[0] * w[0] + w[1] * w[1] + w[2] * w[2] + w[3] * w[3]);
                for (int i = 0; i < 4; i++) v[i] = w[i] / m;
            }
            // Horn's eigenvector is ordered (w, x, y, z), while Unity's constructor takes (x, y,
            // z, w).
            return new Quaternion((float)v[1], (float)v[2], (float)v[3], (float)v[0]);
        }

        // dominant skinning bone name over an island's verts
        private static string Dominant(int[] ie, string[] dom)
        {
            Dictionary<string, int> tally = new Dictionary<string, int>();
            foreach (int v in ie) { tally.TryGetValue(dom[v], out int c); tally[dom[v]] = c + 1; }
            string best = ""; int bc = -1;
            // Ties go to whichever name the dictionary enumerates first. An empty island returns
            // "".
            foreach (var kv in tally) if (kv.Value > bc) { bc = kv.Value; best = kv.Key; }
            return best;
        }

        // per side: seed with every assembly piece of at least AssemblySeedVerts verts, then keep adding any other
        // piece that has a vertex within AssemblyNearCm of a vertex of the group. One Horn similarity fit maps the whole
        // group from its vanilla positions onto its per-vertex positions; with AssemblyPush the group is pushed out by
        // the sink under the race surface beyond vanilla's own sink. Reports the sinks and the gaps to the other
        // garment; with apply the offsets of the group are replaced, G stays unchanged.
        internal static string AssemblyFit(Vector3[] G, List<int[]> isl, Vector3[] off, string[] dom, bool apply)
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            int[] isOf = new int[G.Length];
            for (int v = 0; v < isOf.Length; v++) isOf[v] = -1;
            // This maps each vertex to its island, or -1 when it is in none. If a vertex is in two
            // islands, the later island wins.
            for (int k = 0; k < isl.Count; k++) foreach (int v in isl[k]) isOf[v] = k;
            string[] doms = new string[isl.Count];
            // Islands under AssemblyMinVerts get an empty bone name rather than a tally.
            for (int k = 0; k < isl.Count; k++) doms[k] = isl[k].Length < AssemblyMinVerts ? "" : Dominant(isl[k], dom);
            foreach (string side in new[] { "Left", "Right" })
            {
                List<int> seeds = new List<int>();
                bool[] inG = new bool[isl.Count];
                for (int k = 0; k < isl.Count; k++)
                    if (IsAssemblyPiece(doms, k, side) && isl[k].Length >= AssemblySeedVerts) { seeds.Add(k); inG[k] = true; }
                int nSeed = seeds.Count;
                if (nSeed == 0) { b.Append("    ASSEMBLY " + side + ": no seed island\n"); continue; }

                // Squared distance in metres. AssemblyNearCm of 2 gives 0.0004.
                float nr2 = AssemblyNearCm / 100f * (AssemblyNearCm / 100f);
                bool grow = true;
                // Passes repeat until one adds nothing, so pieces near a newly added piece join
                // too. Each test compares every vertex pair, so cost grows with the product of
                // sizes.
                while (grow)
                {
                    grow = false;
                    for (int k = 0; k < isl.Count; k++)
                    {
                        if (inG[k] || !IsAssemblyPiece(doms, k, side)) continue;
                        bool close = false;
                        foreach (int v in isl[k])
                        {
                            foreach (int si in seeds)
                            {
                                foreach (int u in isl[si])
                                { Vector3 d = G[v] - G[u]; if (d.sqrMagnitude <= nr2) { close = true; break; } }
                                if (close) break;
                            }
                            if (close) break;
                        }
                        if (close) { inG[k] = true; seeds.Add(k); grow = true; }
                    }
                }
                List<int> vs = new List<int>();
                foreach (int k in seeds) vs.AddRange(isl[k]);
                // ArmPieces skips these islands.
                s_asmIsl.UnionWith(seeds);
                StringBuilder pieces = new StringBuilder();
                // Sorting only affects the report order, since vs is already built.
                seeds.Sort();
                foreach (int p in seeds) pieces.Append(" " + p + "(n" + isl[p].Length + (isl[p].Length >= AssemblySeedVerts ? "" : "s") + " " + doms[p] + ")");
                b.Append("    ASSEMBLY " + side + ": " + seeds.Count + " islands (" + nSeed + " seeds), " + vs.Count + " vertices:" + pieces + "\n");

                // centroids before and after the per-vertex offsets, then one similarity fit for the whole group
                Vector3 C0 = Vector3.zero, Cm = Vector3.zero;
                foreach (int v in vs) { C0 += G[v]; Cm += G[v] + off[v]; }
                C0 /= vs.Count; Cm /= vs.Count;
                List<Vector3> P = new List<Vector3>(), Q = new List<Vector3>();
                foreach (int v in vs) { P.Add(G[v] - C0); Q.Add(G[v] + off[v] - Cm); }
                Quaternion rot = HornRot(P, Q);
                double den = 0;
                foreach (int v in vs) den += (G[v] - C0).sqrMagnitude;
                double num = 0;
                for (int k = 0; k < P.Count; k++) num += Vector3.Dot(Q[k], rot * P[k]);
                float scl = den > 1e-12 ? (float)(num / den) : 1f;
                Vector3[] newOff = new Vector3[vs.Count];
                double rs = 0; float mx = 0f;
                for (int k = 0; k < vs.Count; k++)
                {
                    int v = vs[k];
                    Vector3 n = Cm + scl * (rot * (G[v] - C0));
                    newOff[k] = n - G[v];
                    Vector3 d = n - (G[v] + off[v]);
                    float l = d.magnitude;
                    rs += l * l; mx = Mathf.Max(mx, l);
                }
                float rotDeg = Quaternion.Angle(Quaternion.identity, rot);

                int sinkRaceF = 0, sinkRaceR = 0, sinkRaceP = 0; Vector3 pushF = Vector3.zero, pushR = Vector3.zero;
                float wRace = 0f, wRaceR = 0f, wVan = 0f;
                if (SurfRace != null)
                {
                    // The lambdas take the index into vs and the vertex index, so the fit offsets
                    // can be looked up by position.
                    wRace = SinkUnderRace(vs, (idx, vi) => G[vi] + off[vi], out sinkRaceF, out pushF);
                    wRaceR = SinkUnderRace(vs, (idx, vi) => G[vi] + newOff[idx], out sinkRaceR, out pushR);
                }
                Vector3 push = Vector3.zero;
                float wRaceP = wRaceR;
                sinkRaceP = sinkRaceR;
                // the vanilla reference for a sink is how far vanilla puts its own verts under the van surface
                if (SurfVan != null)
                {
                    // Only negative signed values raise wVan, so wVan is vanilla's deepest own
                    // sink and never below 0.
                    for (int k = 0; k < vs.Count; k++) { float sv = SurfVan.Signed(G[vs[k]], out _); if (sv < 8f) wVan = Mathf.Max(wVan, -sv); }
                }
                // what the fit sink is left over beyond how far vanilla puts its own verts in the van surface
                float extra = Mathf.Max(0f, wRaceR - wVan);
                if (AssemblyPush && SurfRace != null && sinkRaceR > 0 && pushR.sqrMagnitude > 1e-8f && extra > 0f)
                {
                    // The direction comes from the sink scan after the fit, and the length is only
                    // the excess over vanilla.
                    push = pushR.normalized * extra;
                    Vector3 pp = push;
                    wRaceP = SinkUnderRace(vs, (idx, vi) => G[vi] + newOff[idx] + pp, out sinkRaceP, out _);
                }
                b.Append("    ASSEMBLY " + side + " vanilla's own worst sink " + FormatCm(wVan * 100f) + " cm, push needed " + FormatCm(extra * 100f) + " cm\n");
                string gapPer = GapToOther(vs, isOf, (idx, vi) => G[vi] + off[vi], Vector3.zero);
                string gapFit = GapToOther(vs, isOf, (idx, vi) => G[vi] + newOff[idx], push);
                b.Append(
                    "    ASSEMBLY " + side + " fit: scale " + scl.ToString("0.00", ci) + " rot " + rotDeg.ToString("0.0", ci) +
                    " deg, residual rms " + FormatCm(Mathf.Sqrt((float)(rs / vs.Count)) * 100f) + " max " + FormatCm(mx * 100f) +
                    " cm | under body surface: per-vertex " + sinkRaceF + " verts worst " + FormatCm(wRace * 100f) + " cm; after fit " + sinkRaceR +
                    " worst " + FormatCm(wRaceR * 100f) + " cm; after group push " + sinkRaceP + " worst " + FormatCm(wRaceP * 100f) + " cm (push " + FormatCm(push.magnitude * 100f) + " cm) | inner-edge gap to other garment cm: per-vertex " + gapPer + " -> assembly " + gapFit + " | " + (apply ? "APPLIED" : "dry run") + "\n");
                if (apply)
                {
                    // The same push is added to every vertex of the group. In a dry run, off is
                    // untouched.
                    for (int k = 0; k < vs.Count; k++) off[vs[k]] = newOff[k] + push;
                }
            }
            return b.ToString();

            // A piece of the side's shoulder assembly: dominant bone the side's shoulder or upper
            // arm, and no wider than AssemblyMaxDiagCm.
            bool IsAssemblyPiece(string[] d, int k, string side)
            {
                return (d[k] == side + "Shoulder" || d[k] == side + "Arm") && diagOf(G, isl[k]) <= AssemblyMaxDiagCm;
            }

            // How many of the group's vertices, placed by pos, sit under the race surface, the
            // deepest sink (m), and the depth-weighted outward normal of those that do.
            float SinkUnderRace(List<int> vs, Func<int, int, Vector3> pos, out int count, out Vector3 push)
            {
                count = 0;
                push = Vector3.zero;
                float worst = 0f;
                for (int k = 0; k < vs.Count; k++)
                {
                    float s = SurfRace.Signed(pos(k, vs[k]), out Vector3 nrm);
                    if (s >= 0f) continue;
                    count++;
                    worst = Mathf.Max(worst, -s);
                    push += nrm * -s;
                }
                return worst;
            }

            // The gap (cm, min / median) from the group's vertices, placed by pos plus push, to the
            // nearest vertex of any other island as it stands after its own offsets.
            string GapToOther(List<int> vs, int[] isOf, Func<int, int, Vector3> pos, Vector3 push)
            {
                var mine = new HashSet<int>();
                foreach (int v in vs) mine.Add(isOf[v]);
                var other = new List<Vector3>();
                for (int u = 0; u < G.Length; u++)
                    if (isOf[u] >= 0 && !mine.Contains(isOf[u])) other.Add(G[u] + off[u]);
                if (other.Count == 0) return "none";
                var gaps = new List<float>();
                for (int k = 0; k < vs.Count; k++)
                {
                    Vector3 p = pos(k, vs[k]) + push;
                    float best = float.MaxValue;
                    foreach (Vector3 q in other) best = Mathf.Min(best, (p - q).sqrMagnitude);
                    gaps.Add(Mathf.Sqrt(best) * 100f);
                }
                gaps.Sort();
                return FormatCm(gaps[0]) + " / " + FormatCm(gaps[gaps.Count / 2]);
            }
        }
    }
}
