/*
 * Builds the procedural meshes for a family of magic-ring items, emitting tubes, tori, ellipsoids,
 * gems and paths into a shared GearMesh and returning whether an id was handled. PC2CIds gathers
 * the ids of every group into one list. PotionPC2C is the current dispatcher: it tries each group
 * builder in turn and, only for PC2C1 ids that none of them claims, wraps RingPC2C in a Push/Pop
 * transform so its ring-local coordinates land on the wand. PC2COldBuilder routes an id to a
 * builder by the group it belongs to. BandPt places geometry on the band's centre circle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns the point at angle a (radians, 0 on +x, turning toward +y) on a circle of radius
        /// rad centred at (0, RingY) in the XY plane, moved to depth z; with the defaults it is on
        /// the band's centre circle, and a = π/2 is its highest point.
        /// </summary>
        private static Vector3 BandPt(float a, float rad = RingR, float z = 0f)
  => V(Mathf.Cos(a) * rad, RingY + Mathf.Sin(a) * rad, z);

        /// <summary>
        /// Concatenates the id groups in order C1, C2, C3, C4, C6, C7, C8 into a new list, so
        /// callers can change it without touching the arrays.
        /// </summary>
        public static List<string> PC2CIds()
        {
            var l = new List<string>(PC2C1Ids);
            l.AddRange(PC2C2Ids); l.AddRange(PC2C3Ids); l.AddRange(PC2C4Ids); l.AddRange(PC2C6Ids); l.AddRange(PC2C7Ids); l.AddRange(PC2C8Ids);
            // "DuergarGreySteel" is appended only when none of the groups already lists it.
            if (!l.Contains("DuergarGreySteel")) l.Add("DuergarGreySteel");
            return l;
        }
        // the retired v2.8 builders, kept as the fallback tier
        public static bool PC2COldBuilder(GearMesh m, string id)
  => (Array.IndexOf(PC2C1Ids, id) >= 0 || Array.IndexOf(PC2C7Ids, id) >= 0) ? PotionF56(m, id)
  : Array.IndexOf(PC2C3Ids, id) >= 0 ? PotionF12(m, id)
  : Array.IndexOf(PC2C4Ids, id) >= 0 ? (PotionExtra(m, id) || PotionKit(m, id))
  : Array.IndexOf(PC2C8Ids, id) >= 0 ? PotionF2(m, id)
  : (Array.IndexOf(PC2C2Ids, id) >= 0 || Array.IndexOf(PC2C6Ids, id) >= 0)
    && (PotionPartsRedo(m, id) || PotionExtra3(m, id, Color.gray) || (IsHide9(id) && PotionKit(m, id))
      || PotionTriage(m, id) || PotionParts(m, id) || PotionKit(m, id));
        /// <summary>
        /// Order matters: the first builder to return true ends the search, so an id claimed by an
        /// earlier builder never reaches a later one.
        /// </summary>
        private static bool PotionPC2C(GearMesh m, string id)
        {
            if (PotionPC2C11(m, id)) return true;
            if (PotionPC2C10(m, id)) return true;
            if (PotionPC2C2(m, id)) return true;
            if (PotionPC2C3(m, id)) return true;
            if (PotionPC2C4(m, id)) return true;
            if (PotionPC2C6(m, id)) return true;
            if (PotionPC2C7(m, id)) return true;
            if (PotionPC2C8(m, id)) return true;
            // Ids outside PC2C1 stop here with false, before any transform is pushed.
            if (Array.IndexOf(PC2C1Ids, id) < 0) return false;
            m.Push(V(0, 0.0046f, RingY), Quaternion.Euler(-90f, 0, 0));   // wand-local -> ring-local
            // The result is returned whether or not RingPC2C handled the id, but Pop runs first so
            // the pushed transform never leaks into later parts.
            bool ok = RingPC2C(m, id);
            m.Pop();
            return ok;
        }

        private static bool RingPC2C(GearMesh m, string id)
        {
            // ring-local: the ring gem sits top at ~(0,0.0587,0); the band is its encircling torus.
            var ctr = V(0, 0.055f, 0);
            switch (id)
            {
                case "RingAnimalInfluence":
                    // BEAST HOLD -- "influence over animals" => TAMING: a braided three-strand leather cord,
                    // bronze clasps at its ends, and a bronze bead with a green gem and four tiny paw pads.
                    {
                        var lea = new[] { GearMat.Leather(new Color(0.42f, 0.22f, 0.10f)),
                                          GearMat.Leather(new Color(0.12f, 0.08f, 0.06f)),
                                          GearMat.Leather(new Color(0.58f, 0.36f, 0.18f)) };
                        // The cord runs from 2.1208 to 7.304 rad, a 5.18 rad sweep that leaves a
                        // gap of about 1.1 rad centred on π/2, the band top, where the bead sits.
                        const float a0 = 2.1208f, b0 = 7.3039994f;
                        for (int s = 0; s < 3; s++)
                        {
                            var cord = new List<Vector3>();
                            for (int i = 0; i <= 90; i++)
                            {
                                // Each strand is offset by 2.0944 (2π/3) in phase, so the three
                                // wind around the centre circle 120° apart; at 7 wobbles per
                                // radian the 5.18 rad span gives about 5.8 full twists.
                                float ang = Mathf.Lerp(a0, b0, i / 90f), wob = ang * 7f + s * 2.0944f;
                                var dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                                // The 0.0027 offset circles the centre line in the plane of the
                                // radial direction and +z, which turns the three strands into a
                                // braid.
                                cord.Add(BandPt(ang) + (dir * Mathf.Cos(wob) + Vector3.forward * Mathf.Sin(wob)) * 0.0027f);
                            }
                            m.Path(cord, u => 0.0024f, lea[s], 6, true);
                        }
                        var clasp = GearMat.Metal_(GearMat.Bronze, 0.6f);
                        foreach (float a in new[] { a0, b0 })   // a clasp at each cord end
                        {
                            // n is the band tangent at angle a, so each clasp tube runs along the
                            // cord, 0.003 back and 0.004 forward from its end.
                            var ca = BandPt(a); var n = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0);
                            m.Tube(ca - n * 0.003f, ca + n * 0.004f, 0.0062f, 0.0062f, clasp, 10);
                        }
                        m.Ellipsoid(ctr + V(0, -0.002f, 0), V(0.0125f, 0, 0), V(0, 0.0105f, 0), V(0, 0, 0.0050f), clasp, 14);
                        m.Torus(ctr + V(0, -0.002f, 0.002f), Vector3.forward, 0.0118f, 0.0014f, clasp, 18, 4);
                        var gem = GearMat.Gem(new Color(0.32f, 0.72f, 0.28f), 0.45f);
                        m.Ellipsoid(ctr + V(0, -0.0045f, 0.0045f), V(0.0048f, 0, 0), V(0, 0.0038f, 0), V(0, 0, 0.0022f), gem, 10);
                        for (int p = 0; p < 4; p++)   // four tiny paw pads on top of the bead
                        {
                            // du gives -0.0051, -0.0017, 0.0017, 0.0051, and dv lifts the middle
                            // two to 0.0017 against 0.0005 for the outer two.
                            float du = (p - 1.5f) * 0.0034f;
                            float dv = 0.0005f + (p == 1 || p == 2 ? 0.0012f : 0f);   // arc the toes forward
                            m.Ball(ctr + V(du, dv, 0.0045f), 0.0017f, gem, 8);
                        }
                    }
                    return true;
                case "RingShootingStars":
                    {
                        // NIGHT COURT -- a dark band, a fan of 6 small points, a ten-point star plate
                        // and two trailing star strings.
                        var spoke = GearMat.Metal_(new Color(0.2f, 0.22f, 0.3f), 0.6f);
                        m.Torus(V(0, RingY, 0), Vector3.forward, RingR, 0.0042f, spoke, 32, 8);
                        var star = GearMat.Gem(new Color(0.95f, 0.72f, 0.2f), 0.4f);
                        var shine = GearMat.Shine(new Color(0.35f, 0.55f, 1f), 0.45f);
                        // a = -π/2 + (p - 2.5)·0.55 spans about -2.95 to -0.20 rad, a fan centred
                        // on the bottom of the band and set 0.0035 forward in z.
                        for (int p = 0; p < 6; p++)
                        {
                            float a = -1.5708f + (p - 2.5f) * 0.55f;   // 6 points in a fan
                            m.Gem(BandPt(a, RingR, 0.0035f), Vector3.forward, 0.0016f, shine, 4, 0.45f, 0.9f, 0.55f, 1f);
                        }
                        Vector3 sg = V(0, 0.0618f, -0.0004f);   // star-gem centre
                        var star8 = new List<Vector2>();
                        // Even k take the outer radius 0.0165 and odd k the inner 0.0076, 36°
                        // apart starting straight up at π/2, giving a five-pointed star outline of
                        // 10 vertices.
                        for (int k = 0; k < 10; k++)
                        {
                            float a = 1.5708f + k * 0.6283f, R = (k % 2 == 0) ? 0.0165f : 0.0076f;
                            star8.Add(new Vector2(Mathf.Cos(a) * R, Mathf.Sin(a) * R));
                        }
                        m.Ellipsoid(V(0, 0.053f, 0), V(0.0078f, 0, 0), V(0, 0.003f, 0), V(0, 0, 0.0066f), spoke, 12);
                        Vector3 outN = V(0, 0.98f, -0.2f);   // facing tilted ~11 deg back over the heel
                        // The plate is 0.0021 thick at the centre and thins linearly to 0.0005 at
                        // a point tip, where the distance reaches 0.0165.
                        m.PlateT(star8, sg, -Vector3.right, outN, p => Mathf.Lerp(0.0021f, 0.0005f, Mathf.Clamp01(p.magnitude / 0.0165f)), star);
                        // With outN = (0, 0.98, -0.2) and -right, the cross product is (0, 0.2,
                        // 0.98), so the highlight ball sits just behind the plate and slightly up.
                        var cross = Vector3.Cross(outN, -Vector3.right); var back = cross.normalized;
                        m.Ball(sg + back * 0.0021f, 0.0021f, shine, 8);
                        foreach (int s in new[] { -1, 1 })
                        {
                            var cs = new List<Vector3>();
                            for (int k = 0; k <= 12; k++)
                            {
                                // For s = ±1 the angle runs 0.30 to 1.30 rad either side of the
                                // top on a 0.0234 circle, tapering from 0.0019 to 0.0003.
                                float t = k / 12f, a = 1.5708f + s * (0.30f + t * 1.0f);
                                cs.Add(BandPt(a, 0.0234f, 0.0006f));   // hug the star's back
                            }
                            m.Path(cs, u => Mathf.Lerp(0.0019f, 0.0003f, u), shine, 5);
                        }
                    }
                    return true;
                case "RingTelekinesis":
                    {
                        // PUSH/PULL -- force vectors: silver band, spherical bob, three rising force arcs
                        var sv = GearMat.Metal_(GearMat.Silver, 0.75f);
                        m.Torus(V(0, RingY, 0), Vector3.forward, RingR, 0.0044f, sv, 32, 8);
                        m.Ellipsoid(V(0, 0.049f, 0), V(0.008f, 0, 0), V(0, 0.004f, 0), V(0, 0, 0.0075f), sv, 10);
                        var pp = ctr + V(0, 0.011f, 0);
                        for (int s = 0; s < 3; s++)
                        {
                            // The three arcs leave at 30°, 150° and 270° in the XZ plane, evenly
                            // around the bob.
                            float ang = s * 2.0944f + 0.5236f;
                            var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                            var arcB = new List<Vector3>();
                            for (int k = 0; k <= 8; k++)
                            {
                                float t = k / 8f;
                                // Starting at (0, 0.05, 0), each arc reaches out to 0.004 +
                                // 0.011·sin(1.9) ≈ 0.0144 while rising 0.0145, ending near the orb
                                // at ctr + 0.011 in y.
                                arcB.Add(V(0, 0.05f, 0) + dir * (0.004f + 0.011f * Mathf.Sin(t * 1.9f)) + Vector3.up * (t * 0.0145f));
                            }
                            m.Path(arcB, ft => Mathf.Lerp(0.0019f, 0.0008f, ft), sv, 5);
                        }
                        m.Ball(pp, 0.0078f, GearMat.Gem(new Color(0.36f, 0.55f, 0.95f), 0.4f), 14);
                        m.Ball(pp + V(-0.0025f, 0.003f, 0.006f), 0.0018f, GearMat.Shine(Color.white, 1.3f), 6);
                        m.Torus(pp, V(0.2f, 1f, 0.15f).normalized, 0.0118f, 0.0007f, GearMat.Shine(new Color(0.45f, 0.62f, 1f), 0.55f), 24, 4);
                        // The static flag means MarkIntentional is called only on the first build
                        // of this ring, not on every rebuild.
                        if (!s_pc2cTkMarked) { s_pc2cTkMarked = true; GearMesh.MarkIntentional(id, nameof(m.Ellipsoid), nameof(m.Torus)); }
                    }
                    return true;
                case "RingXRayVision":
                    {
                        // THROUGH-FLESH NAILS -- gold nail finial and rim, a pale nail crown, a clear egg gem
                        // with a dark pupil, gold veins across it; the torus ring out front.
                        var gold = GearMat.Metal_(GearMat.Gold, 0.75f);
                        m.Torus(V(0, RingY, 0), Vector3.forward, RingR, 0.0044f, gold, 32, 8);
                        // Later offsets are relative to nc, so moving it moves the whole nail
                        // assembly together.
                        var nc = ctr + V(0, 0.001f, 0.002f);   // nail centre, axis +x, tip +0.0178
                        m.Ellipsoid(nc + V(0, 0, -0.004f), V(0.0178f, 0, 0), V(0, 0.0098f, 0), V(0, 0, 0.0062f), gold, 14);
                        m.Torus(nc + V(0, 0, -0.0005f), V(0.0172f, 0, 0), V(0, 0.0094f, 0), 0.0021f, gold, 24, 5);
                        // nail crown
                        m.Ellipsoid(nc, V(0.0145f, 0, 0), V(0, 0.0068f, 0), V(0, 0, 0.0042f),
                            new GearMat(new Color(0.93f, 0.92f, 0.86f), 0f, 0.7f), 14);
                        m.Ball(nc + V(0, 0, 0.0028f), 0.0052f, GearMat.Gem(new Color(0.2f, 0.85f, 0.75f), 0.8f), 12);   // egg-X
                        m.Ball(nc + V(0, 0, 0.0068f), 0.0024f, new GearMat(Color.black, 0f, 0.9f), 8);   // wound pupil

                        // two gold veins arching over and under the nail, five short spurs off the upper one
                        var ch1 = new List<Vector3>();
                        var ch2 = new List<Vector3>();
                        for (int k = 0; k <= 12; k++)
                        {
                            // off = sin(tπ) is 0 at both ends and 1 at the middle, so both veins
                            // meet the nail axis at x = ±0.0165 and bow out most at x = 0.
                            float t = k / 12f, su = Mathf.Lerp(-0.0165f, 0.0165f, t), off = Mathf.Sin(t * Mathf.PI);
                            ch1.Add(nc + V(su, 0.0078f * off, 0.0022f + 0.0018f * off));
                            ch2.Add(nc + V(su, -0.0072f * off, 0.0022f + 0.0016f * off));
                        }
                        m.Path(ch1, u => 0.0019f, gold, 6);
                        m.Path(ch2, u => 0.0016f, gold, 6);
                        for (int k = 0; k < 5; k++)
                        {
                            // Spurs start at t = 0.2, 0.35, 0.5, 0.65 and 0.8 on the upper vein
                            // path, and each leans outward by a quarter of its x offset.
                            float t = 0.2f + k * 0.15f, su = Mathf.Lerp(-0.0165f, 0.0165f, t), off = Mathf.Sin(t * Mathf.PI);
                            var a = nc + V(su, 0.0078f * off, 0.0022f + 0.0018f * off);
                            m.Tube(a, a + V(su * 0.25f, 0.0055f, 0.001f), 0.0011f, 0.0004f, gold, 4);
                        }
                    }
                    return true;
                case "RingThreeWishes":
                    {
                        // THE GENIE'S BARGAIN -- three wishes: a gold band and a long gold head carrying
                        // three small circlets, each set with a ruby.
                        var gold = GearMat.Metal_(GearMat.Gold, 0.75f);
                        var ruby = GearMat.Gem(new Color(0.85f, 0.05f, 0.10f), 0.8f);
                        m.Torus(V(0, RingY, 0), Vector3.forward, RingR, 0.0046f, gold, 40, 10);
                        // the head
                        m.Ellipsoid(V(0, 0.0545f, 0), V(0.0215f, 0, 0), V(0, 0.0048f, 0), V(0, 0, 0.0072f), gold, 14);
                        // the three circlets side by side across the head
                        foreach (int s in new[] { -1, 0, 1 })
                        {
                            // Circlets sit at x = -0.0128, 0 and 0.0128; with radius 0.0058 the
                            // outer ones reach about 0.0186, inside the head's 0.0215 half-width.
                            var cc = V(s * 0.0128f, 0.0545f, 0);
                            m.Torus(cc + V(0, 0.003f, 0), Vector3.up, 0.0058f, 0.0013f, gold, 14, 4);
                            m.Gem(cc + V(0, 0.003f, 0), Vector3.up, 0.0056f, ruby, 8, 0.6f, 0.5f, 0.6f, 1f);
                        }
                    }
                    return true;
                case "RingElementalCommand":
                    {
                        // ELEMENTAL COMMAND -- the band in three element-tinted arcs split by gold collars, and a
                        // gold crest tilted forward through ~32deg about x around (0,0.052,0), set with three gems.
                        var clr = new[] { new Color(0.75f, 0.25f, 0.1f), new Color(0.35f, 0.6f, 0.9f), new Color(0.9f, 0.78f, 0.25f) };
                        var g = GearMat.Metal_(GearMat.Gold, 0.75f);
                        // The arcs cover 120°–240°, 240°–360° and 360°–480° (0°–120°), and each
                        // collar sits at an arc's end, so the collars fall at 240°, 360° and 120°,
                        // one on each joint.
                        for (int e = 0; e < 3; e++)
                        {
                            float ca = 2.0944f + e * 2.0944f, cb = ca + 2.0944f;   // one element arc per third of the band
                            m.Torus(V(0, RingY, 0), V(RingR, 0, 0), V(0, RingR, 0), 0.0044f, GearMat.Metal_(Color.Lerp(clr[e], GearMat.Gold, 0.35f), 0.7f), 20, 10, ca, cb, 1f);
                            var q = BandPt(cb, RingR, 0); var n = new Vector3(-Mathf.Sin(cb), Mathf.Cos(cb), 0);
                            m.Tube(q - n * 0.0012f, q + n * 0.0012f, 0.0052f, 0.0052f, g, 12);
                        }
                        // Translating to the pivot, rotating and translating back turns everything
                        // up to the matching Pop by 32° about x around (0, 0.052, 0) instead of
                        // around the origin.
                        m.Push(Matrix4x4.Translate(V(0, 0.052f, 0)) * Matrix4x4.Rotate(Quaternion.Euler(32f, 0, 0)) * Matrix4x4.Translate(V(0, -0.052f, 0)));
                        m.Ellipsoid(V(0, 0.0536f, 0), V(0.0116f, 0, 0), V(0, 0.0038f, 0), V(0, 0, 0.0078f), g, 14);   // the crest
                        m.Torus(V(0, 0.0553f, 0), V(0.0106f, 0, 0), V(0, 0, 0.0071f), 0.0012f, g, 20, 5);
                        var hue = new[] { new Color(1f, 0.35f, 0.1f), new Color(0.5f, 0.8f, 1f), new Color(1f, 0.9f, 0.3f) };
                        var pos = new[] { V(-0.005f, 0.002f, -0.0022f), V(0.005f, 0.002f, -0.0022f), V(0f, 0.002f, 0.003f) };
                        // Relative to ctr the gems form a triangle: two at x = ±0.005 toward -z
                        // and one centred toward +z.
                        for (int e = 0; e < 3; e++)
                            m.Gem(ctr + pos[e], Vector3.up, 0.0034f, GearMat.Gem(hue[e], 0.9f), 6, 0.45f, 0.9f, 0.55f, 1f);
                        m.Ball(ctr + V(0, 0.003f, -0.0004f), 0.0014f, g, 6);
                        m.Pop();
                    }
                    return true;
            }
            // Unknown ids fall out of the switch and return false so PotionPC2C can report the id
            // as unhandled.
            return false;
        }

        /// <summary>
        /// Scaling the unit direction component-wise by r gives a point with (x/rx)² + (y/ry)² +
        /// (z/rz)² = 1, which lies on the surface of the ellipsoid centred at c with semi-axes r.
        /// </summary>
        private static Vector3 OnEllipsoid(Vector3 c, Vector3 r, Vector3 d) => c + Vector3.Scale(d.normalized, r);
    }
}
