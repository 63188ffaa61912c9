using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // "Deeds of the Fell-Elves": what the armories of FarnavAgami and Morvikshavan
    // wear - iron kit and leather kit either way - built by hand as author-data
    // (FefGearModels: root-bone space, mirrored L=R).
    //
    // Parts are laid ON the hull rather than at a bare radius: Trim clips a band to
    // its section of the body, and OnBody places a rivet or a buckle on the hull in
    // a given direction around a bone.
    public static partial class FefArmoryModels
    {
        // Replaces NaN/Inf vertices by the nearest valid vertex before them in the
        // ring (or the first valid one), and bad normals by up.
        private static void Finite(GearMesh g, string bone, string tune)
        {
            int bad = 0, first = -1;
            // Only used when no earlier valid vertex exists. If none is valid at all, bad vertices
            // collapse to the origin.
            for (int i = 0; i < g.V.Count; i++) if (!Bad(g.V[i])) { first = i; break; }
            for (int i = 0; i < g.V.Count; i++)
            {
                if (Bad(g.V[i]))
                {
                    bad++;
                    int v = i - 1;
                    while (v >= 0 && Bad(g.V[v])) v--;
                    // Earlier bad entries have already been replaced by this point, so the walk
                    // back stops at i - 1 whenever i > 0.
                    g.V[i] = v >= 0 ? g.V[v] : (first >= 0 ? g.V[first] : Vector3.zero);
                }
                // Normals are checked only where N has an entry for this index.
                if (i < g.N.Count && Bad(g.N[i])) g.N[i] = Vector3.up;
            }
            if (bad > 0) Jotunn.Logger.LogError("FefArmoryModels: " + bad + " NaN/Inf vertices in " + s_piece + " part " + bone + "/" + tune + " (replaced by their ring neighbour)");
        }

        // Drops the triangles whose winding opposes the part's dominant orientation,
        // but only where that share is clearly a minority (at most a fifth), so a
        // part whose thinner half legitimately faces the other way keeps its faces.
        // Degenerate slivers always go.
        private static void Folds(GearMesh g, string bone, string tune)
        {
            // Normals are read by vertex index, so a part with fewer normals than vertices is left
            // as it is.
            if (g.N.Count < g.V.Count) return;
            int pos = 0, neg = 0;
            foreach (var t in g.T) for (int i = 0; i + 2 < t.Count; i += 3)
            {
                Vector3 f = Vector3.Cross(g.V[t[i + 1]] - g.V[t[i]], g.V[t[i + 2]] - g.V[t[i]]);
                if (f.sqrMagnitude < 1e-14f) continue;
                float s = Vector3.Dot(f.normalized, (g.N[t[i]] + g.N[t[i + 1]] + g.N[t[i + 2]]).normalized);
                // Faces within about 0.3 of edge-on to their vertex normals count for neither
                // side, and they are never dropped as folds.
                if (s > 0.3f) pos++; else if (s < -0.3f) neg++;
            }
            float sign = pos >= neg ? 1f : -1f;
            int minor = Mathf.Min(pos, neg);
            // The opposed share is dropped only when it is at most a fifth of the oriented faces.
            // Example: 90 against 10 drops the 10; 70 against 30 keeps them all. With no oriented
            // faces, on is true but there is nothing to drop.
            bool on = minor <= 0.2f * (pos + neg);
            int folded = 0, steep = 0;
            foreach (var t in g.T)
            {
                var keep = new List<int>(t.Count);
                // Only whole triples are kept, so a trailing partial triangle in a list is
                // discarded.
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    Vector3 f = Vector3.Cross(g.V[t[i + 1]] - g.V[t[i]], g.V[t[i + 2]] - g.V[t[i]]);
                    // Slivers go whether or not the fold rule is on.
                    if (f.sqrMagnitude < 1e-14f) { steep++; continue; }
                    float s = sign * Vector3.Dot(f.normalized, (g.N[t[i]] + g.N[t[i + 1]] + g.N[t[i + 2]]).normalized);
                    if (on && s < -0.3f) { folded++; continue; }
                    keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]);
                }
                t.Clear(); t.AddRange(keep);
            }
            if (folded + steep > 0) Jotunn.Logger.LogInfo("armorfold " + s_piece + " " + bone + "/" + tune + " folded " + folded + " slivers " + steep + (on ? "" : " (opposed share " + minor + "/" + (pos + neg) + ", kept)"));
        }

        private static void Put(GearDesign d, GearBody b, string bone, string tune, GearMesh g)
        {
            // Empty meshes arrive routinely, for example the skirt of a plate set. They are
            // skipped without logging.
            if (g == null || g.Empty) return;
            // Finite must run first: Folds takes cross products of the vertices, and a single NaN
            // would make its orientation counts meaningless.
            Finite(g, bone, tune);
            Folds(g, bone, tune);
            if (bone == "Spine1" && s_piece.EndsWith("Chest"))
            {
                int n = 0;
                foreach (var t in g.T) n += t.Count / 3;
                // This only logs the triangle count; the part is treated like any other.
                Jotunn.Logger.LogInfo("armortris " + s_piece + " Spine1 " + n);
            }
            // authored in root space, recentred on the bone joint the gear hangs from
            Vector3 pivot = b.P(bone);
            var m = new GearMesh();
            // The mesh is copied under a translation by -pivot so the part is local to its bone.
            // d.Add below re-applies the pivot ahead of the tune matrix.
            m.Push(Matrix4x4.Translate(-pivot));
            FefGearModels.Copy(g, m);
            m.Pop();
            // the test rig builds the part without adding it unless it is to be kept
            if (s_vb && !s_vbKeep) return;
            d.Add(bone, tune, Matrix4x4.Translate(pivot) * FefGearTune.Get(tune), m);
        }

        // -------------------------------------------------------- mail and plate

        // Body radius at a point seen from along `dir`: the farthest hull point
        // within `half` along the axis, at most `maxR` off it and inside a ~38 deg
        // cone of `dir`; NaN where there is none.
        public static float Support(GearBody b, Vector3 c, Vector3 ax, Vector3 dir, float half, float maxR)
        {
            float r = float.NaN;
            if (b == null || !b.HasSurf) return r;
            foreach (Vector3 p in b.Surf)
            {
                Vector3 d = p - c;
                float ac = Vector3.Dot(d, ax);
                if (Mathf.Abs(ac) > half) continue;
                Vector3 perp = d - ax * ac;
                float rr = perp.magnitude;
                // Points on the axis itself are skipped to avoid dividing by a zero radius.
                if (rr > maxR || rr < 1e-5f) continue;
                // k is the cosine between the radial offset and dir. Below 0.79 (about 38 deg) the
                // point does not count. dd is that offset projected onto dir.
                float k = Vector3.Dot(perp, dir) / rr;
                if (k < 0.79f) continue;                 // ~38 deg: the ray's own cone
                float dd = rr * k;
                if (float.IsNaN(r) || dd > r) r = dd;
            }
            return r;
        }

        // Clip a band of the given width to its section of the body and stand it ON
        // the hull, `pad` off it. The bone's reach (k) and the wrap radius (maxR)
        // cap the band's radii so it cannot stray far off the hull.
        private static void Trim(GearMesh g, GearBody b, Vector3 at, Vector3 ax, Vector3 side,
            float width, float pad, GearMat mat, float k, float maxR,
            float arc0 = 0, float arc1 = Mathf.PI * 2, Vector3? avA = null, Vector3? avB = null)
        {
            // Example: with k = 1 and maxR = 0.22 the caps are 0.15 and 0.11, where the K terms
            // win. With maxR = 0.12 (arm and shin bands) they become 0.084 and 0.0624.
            Shell(g, b, at - ax * width * 0.5f, at + ax * width * 0.5f, side,
                pad, Mathf.Min(0.15f * k, maxR * 0.7f), Mathf.Min(0.11f * k, maxR * 0.52f),
                mat, 1, 28, arc0, arc1, null, avA, avB, maxR, null, null);
        }

        // The point on the hull in a given direction around `ax` (`ang` off `side`
        // in the plane across `ax`), `pad` off it, and that direction; where the
        // hull gives no radius the `fallback` radius is used.
        private static Vector3 OnBody(GearBody b, Vector3 at, Vector3 ax, Vector3 side,
            float ang, float pad, float fallback, float maxR, out Vector3 dir)
        {
            // side must not be parallel to ax, or a1 and dir become zero. ang = 0 points along
            // side and pi/2 along ax x side.
            Vector3 a1 = (side - Vector3.Dot(side, ax) * ax).normalized, a2 = Vector3.Cross(ax, a1);
            dir = a1 * Mathf.Cos(ang) + a2 * Mathf.Sin(ang);
            // The 0.03 slab half-width is not scaled by K, unlike the other offsets.
            float r = Support(b, at, ax, dir, 0.03f, maxR);
            if (float.IsNaN(r)) r = fallback;
            return at + dir * (r + pad);
        }

        // A row of cabochon studs stood ON the hull, spread evenly over an arc
        // around `ax`, each laid along its own direction off the body.
        private static void Rivets(GearMesh g, GearBody b, Vector3 at, Vector3 ax, Vector3 side,
            float pad, GearMat mat, int count, float size, float arc0, float arc1, float fallback, float maxR)
        {
            for (int i = 0; i < count; i++)
            {
                // (i + 0.5)/count centres each stud in its share of the arc, so the arc's ends are
                // never hit. Example: 7 studs over 0.25 pi..0.75 pi start at 0.25 pi + pi/28,
                // spaced pi/14 apart. A count of 1 with arc0 == arc1 places a single stud at that
                // exact angle.
                float ang = Mathf.Lerp(arc0, arc1, (i + 0.5f) / count);
                Vector3 dir;
                Vector3 p = OnBody(b, at, ax, side, ang, pad, fallback, maxR, out dir);
                g.Cabochon(p, dir, size, size, size * 0.7f, mat, 6);
            }
        }

        // A buckle: a brass frame of four bars and an iron tongue across it, laid
        // flat along the strap.
        private static void Buckle(GearMesh g, Vector3 p, Vector3 dir, Vector3 along, float k)
        {
            // dir and along must not be parallel, or n is zero and the frame collapses onto one
            // line.
            Vector3 n = Vector3.Cross(dir, along).normalized, w = along.normalized;
            float len = 0.022f * k, th = 0.018f * k, rod = 0.0035f * k;
            g.Box(p + n * th, w * len, n * rod, dir * rod, Brass);
            g.Box(p - n * th, w * len, n * rod, dir * rod, Brass);
            g.Box(p + w * len, w * rod, n * th, dir * rod, Brass);
            g.Box(p - w * len, w * rod, n * th, dir * rod, Brass);
            // The tongue is lifted 0.002k off the frame along dir so its faces do not coincide
            // with the bars.
            g.Box(p + dir * 0.002f * k, w * len * 0.15f, n * rod * 0.6f, dir * rod, Iron);
        }

        // The waist strap, the chest's bands, rivets and buckled straps per set, and
        // the arm bands of the mail and leather sets.
        private static void ChestDetail(GearDesign d, GearBody b, string set, GearMat mat, float pad, bool plate, Vector3 top)
        {
            // every offset below is in the body's own units, so the authored
            // numbers scale by K
            float k = b.K;
            Vector3 hips = b.P("Hips"), spine = b.P("Spine"), mid = b.P("Spine1"), upper = b.P("Spine2");
            // the wearer's own up axis rather than any one bone's tilt
            var head = (b.P("Neck") - hips).normalized;
            var axis = Vector3.right;
            float half = 0.22f * k;
            // the plate sets sit closer on the body than the others
            float pw = (plate ? pad * 1.12f : pad * 1.3f) + 0.004f * k;
            var bp = new GearMesh();
            // a strap round the waist, its buckle at the side and two iron studs beside it
            Vector3 waist = Vector3.Lerp(hips, spine, 0.5f);
            Trim(bp, b, waist, head, axis, OathRecurve * k, pw + 0.005f * k,
                Strap, k, half);
            Vector3 bc;
            // The waist buckle sits at azimuth 1.5 pi; the two studs sit 0.35 and 0.6 rad before
            // it.
            Vector3 bh = OnBody(b, waist, head, axis, 1.5f * Mathf.PI, pw + 0.009f * k, 0.15f * k, half, out bc);
            Buckle(bp, bh, bc, axis, k);
            for (int u = 0; u < 2; u++)
            {
                float ang = 1.5f * Mathf.PI - 0.35f - u * 0.25f;
                Vector3 sp = OnBody(b, waist, head, axis, ang, pw + 0.008f * k, 0.15f * k, half, out Vector3 sd);
                bp.Box(sp, axis * 0.006f * k, head * 0.006f * k, sd * 0.002f * k, Iron);
            }
            // The mail shirt gets no waist strap; bp is built for every set but kept only for the
            // others.
            if (set != "ChainShirt") Put(d, b, "Hips", "chest", bp);
            var tabs = new GearMesh();
            var skirt = new GearMesh();
            switch (set)
            {
                case "StuddedLeather":
                    // hardened leather: a band at the hips and one at the chest, with
                    // rows of rivet heads down the chest between them
                    Trim(tabs, b, hips - head * 0.1f * k, head, axis, 0.025f * k, pad + 0.004f * k, DarkLeather, k, half);
                    Trim(skirt, b, top - head * 0.012f * k, head, axis, 0.024f * k, pad * 1.3f + 0.004f * k, DarkLeather, k, half);
                    for (int i = 0; i < 4; i++)
                        Rivets(skirt, b, Vector3.Lerp(spine, top, 0.2f + i * 0.2f), head, axis,
                            pad * 1.3f + 0.005f * k, Brass, 7, 0.0055f * k, Mathf.PI * 0.25f, Mathf.PI * 0.75f, 0.12f * k, half);
                    break;
                case "ChainShirt":
                    // a mail shirt: a band at the hips and one at the chest, nothing more
                    Trim(tabs, b, hips - head * 0.19f * k, head, axis, 0.022f * k, pad + 0.006f * k, Strap, k, half);
                    Trim(skirt, b, top - head * 0.01f * k, head, axis, 0.022f * k, pad * 1.3f + 0.005f * k, Strap, k, half);
                    break;
                default:
                    // a riveted band low on the chest, where the set is neither a
                    // breastplate nor plate
                    if (set != "Breastplate")
                    {
                        Vector3 cy = Vector3.Lerp(spine, mid, 0.12f);
                        // Both checks are on plate, so a plate set gets neither the band nor its
                        // rivets here.
                        if (!plate) Trim(skirt, b, cy, head, axis, 0.012f * k, pw + 0.006f * k, DarkSteel, k, half);
                        if (!plate) Rivets(skirt, b, cy + head * 0.016f * k, head, axis, pw + 0.012f * k, Brass, 7, 0.0055f * k, 1.27f * Mathf.PI, 1.73f * Mathf.PI, 0.14f * k, half);
                    }
                    // a band round the waist in the set's own material
                    Vector3 wsp = Vector3.Lerp(hips, spine, 0.36f);
                    Trim(tabs, b, wsp, head, axis, 0.016f * k, pw + 0.003f * k, mat, k, half);
                    if (set == "Breastplate")
                    {
                        // two broader bands below it, each carrying two studs
                        for (int u = 0; u < 2; u++)
                        {
                            Vector3 tb = Vector3.Lerp(hips, spine, 0.28f) - head * (0.045f * u) * k;
                            Trim(tabs, b, tb, head, axis, 0.05f * k,
                                pw + (0.012f + 0.008f * u) * k, mat, k, half);
                            Rivets(tabs, b, tb, head, axis, pw + (0.015f + 0.008f * u) * k, Brass,
                                2, 0.006f * k, 1.1f * Mathf.PI, 1.9f * Mathf.PI, 0.15f * k, half);
                        }
                    }
                    Vector3 p1 = Vector3.Lerp(mid, upper, 0.5f);
                    for (int i = 0; i < 2; i++)
                    {
                        // a buckled strap piece laid ON the body's own surface at fixed
                        // azimuths (0 = front, pi = behind)
                        float az = i == 0 ? 0 : Mathf.PI;
                        Vector3 bp2 = OnBody(b, p1, head, axis, az,
                            pw + 0.004f * k, 0.15f * k, half, out Vector3 bd);
                        skirt.Box(bp2, Vector3.Cross(head, bd) * 0.035f * k,
                            head * 0.012f * k, bd * 0.003f * k, Strap);
                        Buckle(skirt, bp2 + bd * 0.003f * k, bd,
                            Vector3.Cross(head, bd), k * 0.8f);
                    }
                    break;
            }
            // Put skips these meshes when a set left them empty.
            Put(d, b, "Hips", "chest", tabs);
            Put(d, b, "Spine2", "chest", skirt);

            if (set == "Plate")
            {
                // the fore-arm plates and the ring of studs round the upper arm
                foreach (int dir in new[] { -1, 1 })
                {
                    string side = dir < 0 ? "Left" : "Right";
                    Vector3 arm = b.P(side + "Arm");
                    Vector3 fore = b.P(side + "ForeArm");
                    var gm = new GearMesh();
                    Vector3 ra = (fore - arm).normalized;
                    Vector3 cdir;
                    Vector3 cp = OnBody(b, fore, ra, Vector3.forward, Mathf.PI, 0.02f * k,
                        0.045f * k, 0.1f * k, out cdir);
                    gm.Ellipsoid(cp, Vector3.Cross(ra, cdir).normalized * OathRecurve * k, ra * 0.045f * k, cdir * 0.03f * k,
                        mat, 14);
                    Vector3 gp, gd;
                    gp = OnBody(b, fore, ra, Vector3.forward, Mathf.PI * 0.5f + dir * Mathf.PI * 0.5f,
                        0.022f * k, 0.045f * k, 0.1f * k, out gd);
                    gm.Ellipsoid(gp, ra * OathRecurve * k, Vector3.Cross(ra, gd).normalized * 0.035f * k,
                        gd * 0.008f * k, mat, 12);
                    var bm = new GearMesh();
                    Vector3 palm = arm + Vector3.up * 0.02f * k;
                    Vector3 elbow = palm + (Vector3.ProjectOnPlane(arm - b.P(side + "Shoulder"), Vector3.up)).normalized * 0.03f * k;
                    float rra = (set == "Plate" ? 0.095f : 0.09f) * k;
                    for (int i = 0; i < 7; i++)
                    {
                        float ang = Mathf.PI * 2 * i / 7;
                        Vector3 rp = elbow + new Vector3(Mathf.Cos(ang) * rra * 1.07f,
                            -0.003f * k, Mathf.Sin(ang) * rra * 1.02f);
                        bm.Cabochon(rp, new Vector3(Mathf.Cos(ang), 0.3f, Mathf.Sin(ang)).normalized,
                            0.006f * k, 0.006f * k, 0.004f * k, Brass, 6);
                    }
                    Put(d, b, side + "ForeArm", "chest", gm);
                    Put(d, b, side + "Arm", "chest", bm);
                }
                return;
            }
            if (set == "ChainShirt" || set == "StuddedLeather")
            {
                // a band round each upper arm, kept clear of the chest
                foreach (int dir in new[] { -1, 1 })
                {
                    string side = dir < 0 ? "Left" : "Right";
                    Vector3 arm = b.P(side + "Arm"), fore = b.P(side + "ForeArm");
                    var band = new GearMesh();
                    // The leather band sits at 0.4 of the upper arm and the mail band at 0.62,
                    // measured from the shoulder joint towards the elbow.
                    Vector3 bandAt = Vector3.Lerp(arm, fore, (set == "StuddedLeather" ? 0.4f : 0.62f));
                    Trim(band, b, bandAt, (fore - arm).normalized, Vector3.forward, 0.02f * k,
                        0.017f * k, set == "ChainShirt" ? Strap : DarkLeather,
                        k, 0.12f * k, 0, Mathf.PI * 2, b.P("Spine2"), hips);
                    Put(d, b, side + "Arm", "chest", band);
                }
            }
        }

        // The legs' bands, rivets, buckles, pouch and knee cops per set.
        private static void LegsDetail(GearDesign d, GearBody b, string set, GearMat mat)
        {
            float k = b.K;
            foreach (int dir in new[] { -1, 1 })
            {
                string side = dir < 0 ? "Left" : "Right", other = dir < 0 ? "Right" : "Left";
                Vector3 up = b.P(side + "UpLeg"), leg = b.P(side + "Leg"), foot = b.P(side + "Foot");
                Vector3 otherUp = b.P(other + "UpLeg"), otherLeg = b.P(other + "Leg");
                Vector3 thigh = (leg - up).normalized, shin = (foot - leg).normalized;
                // the outer side of each leg
                float hn = dir < 0 ? Mathf.PI : 0;
                var kit = new GearMesh();
                var band = new GearMesh();
                switch (set)
                {
                    case "StuddedLeather":
                        for (int i = 0; i < 4; i++)
                            Rivets(kit, b, Vector3.Lerp(up, leg, 0.25f + i * 0.17f), thigh, Vector3.right,
                                0.016f * k, Brass, 4, 0.0055f * k, 0.3f * Mathf.PI, 0.7f * Mathf.PI, 0.08f * k, 0.16f * k);
                        // a leather pouch on the front of the leg at the knee
                        Vector3 pp, pd;
                        pp = OnBody(b, leg, thigh, Vector3.right, Mathf.PI * 0.5f,
                            0.016f * k, 0.06f * k, 0.12f * k, out pd);
                        band.Ellipsoid(pp, Vector3.right * 0.045f * k, Vector3.up * 0.05f * k,
                            pd * 0.012f * k, DarkLeather, 14);
                        break;
                    case "ChainShirt":
                        // a band round the top of the shin and one above the foot
                        Trim(band, b, Vector3.Lerp(leg, foot, 0.1f), shin, Vector3.right,
                            0.018f * k, 0.016f * k, Strap, k, 0.12f * k);
                        Trim(band, b, Vector3.Lerp(leg, foot, 0.9f), shin, Vector3.right,
                            0.03f * k, 0.018f * k, Strap, k, 0.12f * k);
                        break;
                    case "Breastplate":
                        // a band low on the thigh, kept clear of the other leg, and one
                        // just below the knee
                        Trim(kit, b, Vector3.Lerp(up, leg, 0.9f), thigh, Vector3.right,
                            0.016f * k, 0.017f * k, Strap, k, 0.16f * k,
                            0, Mathf.PI * 2, otherUp, otherLeg);
                        Trim(band, b, Vector3.Lerp(leg, foot, 0.13f), shin, Vector3.right,
                            0.016f * k, 0.015f * k, Strap, k, 0.12f * k);
                        break;
                    default:
                        // buckled strap pieces on the outer shin, and a knee cop
                        float[] zs = { 0.32f, 0.7f };
                        for (int i = 0; i < zs.Length; i++)
                        {
                            Vector3 z = Vector3.Lerp(leg, foot, zs[i]);
                            Trim(band, b, z, shin, Vector3.right, 0.016f * k, 0.03f * k,
                                Strap, k, 0.12f * k, hn - 0.6f, hn + 0.6f);
                            Vector3 bp, bd;
                            bp = OnBody(b, z, shin, Vector3.right, hn, 0.033f * k,
                                0.06f * k, 0.12f * k, out bd);
                            Buckle(band, bp, bd, shin, k * 0.7f);
                        }
                        Vector3 cp, cd;
                        cp = OnBody(b, leg, thigh, Vector3.right, hn, 0.03f * k, 0.06f * k, 0.12f * k, out cd);
                        band.Ellipsoid(cp, thigh * 0.065f * k,
                            Vector3.forward * 0.055f * k, cd * 0.014f * k, mat, 14);
                        if (set == "Plate")
                        {
                            // a ridge down the front of the thigh and of the shin
                            var ridgeUp = new List<Vector3>();
                            var ridgeLow = new List<Vector3>();
                            for (int i = 0; i <= 10; i++)
                            {
                                // 11 ridge points run from 0.14 to 0.90 along the thigh. The pad
                                // swells with the sine term. Example: near tu = 0.45 it is about
                                // 0.034k * 1.5 + 0.008k = 0.059k; at tu = 0.14 it is about 0.053k.
                                float tu = 0.14f + 0.76f * i / 10f;
                                ridgeUp.Add(OnBody(b, Vector3.Lerp(up, leg, tu), thigh, Vector3.right, Mathf.PI * 0.5f,
                                    0.034f * k * (1f + 0.5f * Mathf.Sin(Mathf.Lerp(0.1f, 0.98f, tu) * Mathf.PI)) + 0.008f * k,
                                    0.09f * k, 0.16f * k, out _));
                                float tl = 0.14f + 0.72f * i / 10f;
                                ridgeLow.Add(OnBody(b, Vector3.Lerp(leg, foot, tl), shin, Vector3.right, Mathf.PI * 0.5f,
                                    0.024f * k + 0.008f * k, 0.065f * k, 0.12f * k, out _));
                            }
                            kit.Path(ridgeUp, u => 0.0065f * k, mat, 6, true, 0.5f);
                            band.Path(ridgeLow, u => 0.006f * k, mat, 6, true, 0.5f);
                        }
                        // a line of single studs down the outer thigh
                        for (int i = 0; i < 4; i++)
                            Rivets(kit, b, Vector3.Lerp(up, leg, 0.2f + i * 0.2f), thigh, Vector3.right,
                                OathRecurve * k, Brass, 1, 0.006f * k,
                                hn + (dir < 0 ? -0.5f : 0.5f), hn + (dir < 0 ? -0.5f : 0.5f), 0.09f * k, 0.16f * k);
                        break;
                }
                Put(d, b, side + "UpLeg", "legs", kit);
                Put(d, b, side + "Leg", "legs", band);
            }
        }

        // A quilted pattern texture: a diagonal lattice of stitch lines pressed into
        // the ground, broken along their length, with a little noise.
        public static Texture2D QuiltTex() { return Quilt("quilt", 4, 4); }
        /// <summary>
        /// Three repeats across by one down, so the lattice is stretched rather than square.
        /// </summary>
        public static Texture2D QuiltSleeveTex() { return Quilt("quiltsleeve", 3, 1); }
        private static Texture2D Quilt(string name, float ru, float rv)
        {
            Texture2D t = GearTex.New(64, 64, name);
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // recessed stitch lines against a raised ground
                float u = x / 64f * ru, v = y / 64f * rv;
                // fa and fb measure distance from the two diagonal line families, u + v and u - v.
                // lin is 0 on a line and 1 midway between lines.
                float fa = Mathf.Abs(Mathf.Repeat(u + v, 1f) - 0.5f), fb = Mathf.Abs(Mathf.Repeat(u - v, 1f) - 0.5f);
                float lin = Mathf.Min(fa, fb) * 2f;
                // Brightness runs from 0.62 on a line to 1.0 once lin reaches 0.625. Example: lin
                // = 0.25 gives 0.62 + 0.38 * sqrt(0.4), about 0.86.
                float s = 0.62f + 0.38f * Mathf.Sqrt(Mathf.Clamp01(lin * 1.6f));
                // Near a line, two pixels in three are darkened a further quarter; the rest are
                // left, which breaks the stitch.
                if (lin < 0.06f && (x + y) % 3 != 0) s *= 0.75f;   // broken stitching
                s *= 0.94f + 0.06f * GearTex.Hash(x, y, 7);
                px[y * 64 + x] = new Color(s, s, s, 1);
            }
            // Apply(true) also rebuilds the mipmaps.
            t.SetPixels(px); t.Apply(true);
            return t;
        }
        // The sets worn over the full under-garment.
        internal static bool UnderFull(string set) { return set == "Plate" || set == "HalfPlate" || set == "Breastplate"; }
        // The material of the layer worn under a set.
        internal static GearMat UnderMat(string set) { return set == "StuddedLeather" ? SetMat(set) : set == "Breastplate" ? Under : SetMat("ChainShirt"); }
        // Each set's own material.
        internal static GearMat SetMat(string set)
        {
            switch (set)
            {
                // hardened leather, mail, and plate steel for the rest
                case "StuddedLeather": return new GearMat(new Color(0.33f, 0.2f, 0.12f), 0f, 0.1f, 0f, "leatherstitch");
                case "ChainShirt": return new GearMat(new Color(0.63f, 0.635f, 0.64f), 0.7f, 0.5f, 0f, "mail");
                case "Breastplate": return PlateSteel;
                case "HalfPlate": return PlateSteel;
                default: return PlateSteel;
            }
        }
        // A drop that peaks at 1.5 pi and falls off to nothing a quarter turn away.
        private static System.Func<float, float> NeckDrop(float k)
        {
            // Zero wherever the cosine is negative. Example: a quarter of pi off the peak gives
            // 0.707^1.6, about 0.574, so about 0.0287k.
            return ang => 0.05f * k * Mathf.Pow(Mathf.Max(0, Mathf.Cos(ang - 1.5f * Mathf.PI)), 1.6f);
        }

        // The plate chest's offset from the body, by the wrap distance t and the
        // azimuth: a blend of one profile for each side of the body, weighted by
        // the sine of the azimuth, scaled by K.
        public static float PlateOffset(float k, float t, float ang)
        {
            // Blend weights: pos grows as the sine of the azimuth goes negative and ne as it goes
            // positive. Only one of them is ever nonzero, and be fills the rest, so den is 1 and
            // the divide is only a guard. Example: at 1.5 pi, pos = 1 and the result is k * c; at
            // t = 0.78, ch = 1, so that is about 0.05k.
            float ch = Mathf.Exp(-Mathf.Pow((t - 0.78f) / 0.2f, 2));
            // The chest-side profile has a bump centred on t = 0.78 (width 0.2) and a small extra
            // lift near t = 0 (width 0.1).
            float c = 0.016f + 0.034f * ch + 0.006f * Mathf.Exp(-Mathf.Pow(t / 0.1f, 2));
            float f = Mathf.Sin(ang), pos = Mathf.Pow(Mathf.Max(0, -f), 1.2f), ne = Mathf.Pow(Mathf.Max(0, f), 1.2f);
            float be = Mathf.Max(0, 1 - pos - ne), den = Mathf.Max(0.001f, pos + ne + be);
            // At azimuth 0 only be counts, giving (0.014 + 0.014 ch)k; at pi/2 only ne counts,
            // giving (0.02 + 0.006 ch)k.
            return k * (c * pos + (0.02f + 0.006f * ch) * ne + (0.014f + 0.014f * ch) * be) / Mathf.Max(0.001f, den);
        }


        // The breastplate's offset from the body, in the same manner, with a hem
        // that tucks in towards the end of the wrap.
        public static float BreastplateOffset(float k, float t, float ang)
        {
            // Mathf.SmoothStep clamps, so tuck is 0 up to t = 0.88 and reaches 1 at t = 1.
            // Example: at 1.5 pi and t = 1, ch is about 0.118, w is about 0.0166, and the offset
            // is about (0.0166 - 0.006)k = 0.0106k.
            float ch = Mathf.Exp(-Mathf.Pow((t - 0.62f) / 0.26f, 2)),
                lo = Mathf.Exp(-Mathf.Pow(t / 0.08f, 2)),
                w = 0.014f + 0.022f * ch + 0.006f * lo,
                dp = 0.016f + 0.006f * ch + 0.006f * lo,
                dn = 0.012f + 0.018f * ch + 0.008f * lo,
                tuck = Mathf.SmoothStep(0, 1, (t - 0.88f) / 0.12f);
            float f = Mathf.Sin(ang), pos = Mathf.Pow(Mathf.Max(0, -f), 1.2f), ne = Mathf.Pow(Mathf.Max(0, f), 1.2f);
            float be = Mathf.Max(0, 1 - pos - ne), den = pos + ne + be;
            return k * ((w * pos + dp * ne + dn * be) / Mathf.Max(0.001f, den)
                   - 0.006f * tuck);
        }
    }
}
