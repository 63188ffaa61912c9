/*
 * Builds procedural meshes for a set of staffs, rods and rings by issuing primitive calls (tubes,
 * paths, tori, balls, gems, ellipsoids) to a GearMesh, and provides radius helpers for straps and
 * belts that wrap around a waist. PotionF56 is the entry point: for staff and rod ids it draws the
 * model from PotionF56Inner inside a scale that thickens the cross-section, then adds an unscaled
 * wrapped grip; other ids go straight to PotionF56Inner, which returns false for any id it does
 * not model. Models are built in a local frame whose x axis runs along the item. StrapPointF78 and
 * StrapFrontOuterF78 sit on StrapRadiusF78, which flattens the front (angle π/2) of a base radius
 * taken either from waist samples or from an ellipse. BandRing spaces attachment points around an
 * elliptical band and leaves a gap at the same front angle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Procedural magic item models: staffs, rods and rings, plus strap radius and giant belt helpers.</summary>
    public static partial class FefPotionModels
    {
        /// <summary>
        /// True when the id appears in either FefSrdItemsData.F5Ids or FefSrdItemsData.F6Ids; the
        /// match is exact and case-sensitive.
        /// </summary>
        public static bool IsF56(string id) => Array.IndexOf(FefSrdItemsData.F5Ids, id) >= 0 || Array.IndexOf(FefSrdItemsData.F6Ids, id) >= 0;

        /// <summary>
        /// Returns false without drawing anything when PotionF56Inner has no model for the id.
        /// Otherwise it returns true, and staffs and rods also get the grip wrap, collar rings,
        /// pommel and hanging strap added here.
        /// </summary>
        private static bool PotionF56(GearMesh m, string id)
        {
            bool staff = id.StartsWith("Staff");
            bool rod = id.StartsWith("Rod");
            if (!staff && !rod) return PotionF56Inner(m, id);
            // Scales y and z by 1.8 and leaves x alone, so staff and rod bodies get thicker but no
            // longer. The Pop below restores the matrix, so the grip parts added afterwards keep
            // their literal sizes.
            m.Push(Matrix4x4.Scale(new Vector3(1f, 1.8f, 1.8f)));
            bool diameter = PotionF56Inner(m, id);
            m.Pop();
            if (!diameter) return false;

            // c is the butt end of the grip and top is its upper end: staffs use -0.30 to -0.10,
            // and rods run from -0.20 up by WandGripTop.
            float c = staff ? -0.30f : -0.20f, top = c + (staff ? 0.20f : WandGripTop);
            GearMat suede = GearMat.Leather(new Color(0.34f, 0.20f, 0.1f)), fit = GearMat.Metal_(GearMat.Gold, 0.7f);
            var g = new List<Vector3>();
            // 45 points (i = 0..44) form a helix of 7 turns at radius 0.0285 from c to top. For
            // example, i = 22 gives u = 0.5, which is halfway along x after 3.5 turns (angle ≈
            // 21.99 rad).
            for (int i = 0; i <= 44; i++)
            {
                float u = i / 44f, a = u * 6.2832f * 7;
                g.Add(gtz(Mathf.Lerp(c, top, u), Mathf.Cos(a) * 0.0285f, Mathf.Sin(a) * 0.0285f));
            }
            // The wrap is a 0.0032-radius cord along the helix, so it sits slightly outside the
            // 0.0285 coil radius.
            m.Path(g, _ => 0.0032f, suede, 5, true, 1f);
            m.Torus(gtz(top, 0, 0), Vector3.right, 0.03f, 0.0035f, fit, 14, 4);
            m.Torus(gtz(c, 0, 0), Vector3.right, 0.03f, 0.0035f, fit, 14, 4);
            // A pommel ball sits just past the butt collar, offset by StrapThickF78 along -x.
            m.Ball(gtz(c - StrapThickF78, 0, 0), 0.026f, fit, 10);
            // A three-point strap loop leaves the top collar and hangs down in -y. Its radius
            // tapers from .004 to .0025, and it ends at the point where the ball below and the
            // tassels attach.
            m.Path(new[] { gtz(top + .01f, -.03f, 0), gtz(top + StrapThickF78, -.06f, .006f), gtz(top + .008f, -.1f, .004f) }, u => Mathf.Lerp(.004f, .0025f, u), suede, 5, true, 1f);
            m.Ball(gtz(top + .008f, -.105f, .004f), .009f, fit, 8);
            // Five tassel strands start at the strap end and spread to x offsets of (i-2)*.004,
            // which is -.008 to +.008. Their depth alternates between .004 and .007 on odd i, so
            // neighbouring strands do not overlap.
            for (int i = 0; i < 5; i++) m.Tube(gtz(top + .008f, -.105f, .004f), gtz(top + .008f + (i - 2) * .004f, -.15f, .004f + i % 2 * .003f), .0018f, .001f, suede, 4, true);
            return true;
        }

        /// <summary>A point on the rod's local frame, its axis along x (the grip and the staff body).</summary>
        private static Vector3 gtz(float x, float y, float z) => new Vector3(x, y, z);
        /// <summary>
        /// Builds the same point as gtz; PotionF56Inner uses it for every model-local point with x
        /// along the item.
        /// </summary>
        private static Vector3 gua(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>
        /// Dispatches on the exact id. Staff and rod cases return true after drawing, and ring ids
        /// fall to the default branch, which returns false for anything it does not recognise.
        /// Staff and rod geometry is emitted under the caller's scale matrix.
        /// </summary>
        private static bool PotionF56Inner(GearMesh m, string id)
        {
            // These are shared materials; a case can still create its own.
            GearMat g = GearMat.Metal_(GearMat.Gold, .7f), s = GearMat.Metal_(GearMat.Silver, .7f), ir = GearMat.Metal_(new Color(.30f, .30f, .34f), .5f), wd = GearMat.Wood(new Color(.40f, .27f, .14f)), ebony = GearMat.Wood(new Color(.20f, .13f, .08f)), leather = GearMat.Leather(new Color(.3f, .2f, .12f));
            switch (id)
            {
                // The shaft tapers from .013 at the butt (x = -.95) to StrapThickF78 at the head
                // (x = .30), and the head carries an iron collar, prongs and a gem.
                case "StaffOfStriking":
                    m.Tube(gua(-.95f, 0, 0), gua(.30f, 0, 0), .013f, StrapThickF78, wd, 9, true);
                    m.Tube(gua(-.95f, 0, 0), gua(-.72f, 0, 0), .016f, .016f, leather, 9, true);
                    m.Tube(gua(.30f, 0, 0), gua(.345f, 0, 0), StrapThickF78, .022f, ir, 10, true);
                    // There are four prongs at angles of 45°, 135°, 225° and 315° around the axis.
                    // Each bows out from radius .02 to .036 and back to .022, curving around the
                    // gem centred at x = .385.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * 1.5708f + .785f; Vector3 dir = V(0, Mathf.Cos(a), Mathf.Sin(a));
                        m.Path(new[] { gua(.34f, 0, 0) + dir * .02f, gua(.385f, 0, 0) + dir * .036f, gua(.44f, 0, 0) + dir * .022f }, u => Mathf.Lerp(.0048f, .0016f, u), ir, 6, true, 1f);
                    }
                    m.Gem(gua(.385f, 0, 0), Vector3.right, .03f, GearMat.Gem(new Color(.72f, .86f, 1f), .8f), 8, .9f, .6f, .5f, 1);
                    m.Torus(gua(.29f, 0, 0), Vector3.right, .014f, .003f, g, 12, 4);
                    m.Torus(gua(-.7f, 0, 0), Vector3.right, .0165f, .003f, g, 12, 4);
                    m.Tube(gua(-.96f, 0, 0), gua(-.93f, 0, 0), .008f, .016f, ir, 8, true);
                    return true;
                case "StaffOfPython":
                    // 26 points run from x = -.95 to -.95 + 25*.05 = .30, with a y wobble of
                    // amplitude .008 so the shaft is not straight.
                    var path = new List<Vector3>(); for (int i = 0; i <= 25; i++) path.Add(gua(-.95f + i * .05f, .008f * Mathf.Sin(i * .9f), 0));
                    m.Path(path, _ => .013f, wd, 8, true, 1f);
                    var ribbon = GearMat.Leather(new Color(.22f, .40f, .18f));
                    // A ribbon helix of 51 points makes 3.2 turns from x = -.16 to .24. Its radius
                    // shrinks from .032 to .021 and carries a small .003 ripple, and its thickness
                    // tapers from .0115 to .0065.
                    var rp = new List<Vector3>(); for (int i = 0; i <= 50; i++) { float u = i / 50f, a = u * 6.28f * 3.2f, r = Mathf.Lerp(.032f, .021f, u) + .003f * Mathf.Sin(a * .5f); rp.Add(gua(-.16f + u * .40f, Mathf.Cos(a) * r, Mathf.Sin(a) * r)); }
                    m.Path(rp, u => Mathf.Lerp(.0115f, .0065f, u), ribbon, 8, true, 1f);
                    m.Ellipsoid(gua(FoldW, StrapThickF78, 0), gua(.038f, 0, 0), V(0, .021f, 0), V(0, 0, .023f), ribbon, 12, -Mathf.PI / 2, Mathf.PI / 2, 0, 0f, Mathf.PI * 2, false);
                    // Two matching glowing yellow balls sit mirrored at z = ±.016 on the ellipsoid
                    // head.
                    m.Ball(gua(.292f, .024f, .016f), .0055f, GearMat.Shine(new Color(1, .9f, .2f), 1), 6); m.Ball(gua(.292f, .024f, -.016f), .0055f, GearMat.Shine(new Color(1, .9f, .2f), 1), 6);
                    m.Tube(gua(.30f, .006f, 0), gua(.352f, .006f, StrapThickF78), .0024f, .0006f, GearMat.Shine(new Color(.9f, .1f, .15f), .5f), 4, true);
                    return true;
                case "StaffOfWithering":
                    var ab = new GearMat(new Color(.7f, .66f, .55f), 0, .4f, 0, null);
                    var pelvis = new List<Vector3>();
                    // The 11-point path spans x = -.30 to .28 (that is, -.30 + 10*.058) and
                    // wobbles in both y and z.
                    for (int i = 0; i <= 10; i++) pelvis.Add(gua(-.30f + i * .058f, .02f * Mathf.Sin(i * .8f), .012f * Mathf.Cos(i * 1.1f)));
                    m.Path(pelvis, u => Mathf.Lerp(.015f, .010f, u), ebony, 8, true, 1f);
                    // Spurs grow from path points 0, 2, 4, 6 and 8. The factor i%2*2-1 gives -1,
                    // 1, -1, 1, -1, so their y direction alternates.
                    for (int i = 0; i < 5; i++) { var p = pelvis[i * 2]; m.Tube(p, p + V(.03f, .03f * (i % 2 * 2 - 1), .02f), .004f, .0006f, ebony, 5, true); }
                    m.Ball(gua(.30f, .010f, 0), .034f, ab, 12); m.Box(gua(.29f, -.02f, 0), V(.03f, .016f, .028f), ab);
                    m.Ball(gua(.32f, .016f, .015f), .009f, new GearMat(new Color(.02f, .02f, .03f), 0, .9f, 0, null), 8);
                    m.Ball(gua(.32f, .016f, -.015f), .009f, new GearMat(new Color(.02f, .02f, .03f), 0, .9f, 0, null), 8);
                    // Only the +z dark ball gets a glowing inner dot.
                    m.Ball(gua(.322f, .016f, .015f), .003f, GearMat.Shine(new Color(.5f, 1f, .3f), 1.2f), 6);
                    return true;
                case "StaffOfCharming":
                    var charmGem = GearMat.Gem(new Color(1, .4f, .7f), .8f);
                    m.Tube(gua(-.30f, 0, 0), gua(.28f, 0, 0), StrapThickF78, .0105f, wd, 9, true);
                    m.Tube(gua(-.30f, 0, 0), gua(-.20f, 0, 0), .015f, .015f, GearMat.Leather(new Color(.6f, .2f, .35f)), 9, true);
                    var starProfile = new List<Vector3>();
                    for (int i = 0; i <= 28; i++)
                    {
                        // This is the standard parametric heart curve. a = 0 gives r = 5 and a = π
                        // gives r = -17, so after the .0045 scale it spans x ≈ .2835 to .3825 with
                        // its point toward the handle, and it reaches y = ±16*.0045 = ±.072.
                        // Because i = 28 repeats i = 0, the outline closes.
                        float a = i / 28f * 6.2832f, x = 16 * Mathf.Pow(Mathf.Sin(a), 3), r = 13 * Mathf.Cos(a) - 5 * Mathf.Cos(2 * a) - 2 * Mathf.Cos(3 * a) - Mathf.Cos(4 * a);
                        starProfile.Add(gua(.36f + r * .0045f, x * .0045f, 0));
                    }
                    m.Path(starProfile, _ => .006f, g, 6, true, 1f);
                    m.Gem(gua(.36f, 0, 0), Vector3.right, .03f, charmGem, 8, .6f, .9f, .5f, 1);
                    // Six beads sit in a ring of radius StrapThickF78 around x = .30, and a
                    // .01*sin(2a) shift makes them weave along the axis.
                    for (int i = 0; i < 6; i++) { float a = i * 1.047f; m.Ball(gua(.30f + .01f * Mathf.Sin(a * 2), Mathf.Cos(a) * StrapThickF78, Mathf.Sin(a) * StrapThickF78), .0045f, g, 6); }
                    return true;

                case "RodOfLordlyMight":
                    m.Tube(gua(-.20f, 0, 0), gua(.20f, 0, 0), .014f, .014f, GearMat.Metal_(new Color(.55f, .58f, .64f), .7f), 10, true);
                    // Six gold bands sit at x = -.15 to .15 in steps of .06.
                    for (int i = 0; i < 6; i++) m.Torus(gua(-.15f + i * .06f, 0, 0), Vector3.right, .0155f, .0024f, g, 12, 4);
                    m.Ball(gua(.21f, 0, 0), .02f, g, 10); m.Ball(gua(-.21f, 0, 0), .02f, g, 10);
                    // Three gems in red, blue and green sit on top of the shaft (y = .014) at x =
                    // -.07, 0 and .07, pointing along +y.
                    foreach ((float xs, Color cc) in new[] { (-1f, new Color(.8f, .1f, .1f)), (0f, new Color(.1f, .4f, .9f)), (1f, new Color(.1f, .7f, .3f)) })
                        m.Gem(gua(0 + xs * .07f, .014f, 0), Vector3.up, .007f, GearMat.Gem(cc, .7f), 6, .45f, .9f, .55f, 1);
                    m.Tube(gua(.21f, 0, 0), gua(.255f, 0, 0), .004f, .0006f, s, 5, true);
                    return true;
                case "RodOfAbsorption":
                    m.Tube(gua(-.17f, 0, 0), gua(.17f, 0, 0), StrapThickF78, StrapThickF78, GearMat.Metal_(new Color(.15f, .12f, .2f), .6f), 10, true);
                    // Seven glowing rings sit at x = -.15 to .15 in steps of .05.
                    for (int i = -3; i <= 3; i++) m.Torus(gua(i * .05f, 0, 0), Vector3.right, .0132f, .002f, GearMat.Shine(new Color(.6f, .3f, 1), 1), 12, 4);
                    m.Ball(gua(.185f, 0, 0), .025f, new GearMat(new Color(.55f, .3f, .95f), .1f, .95f, .8f, null), 12);
                    // Two rings cross at right angles around the end orb to form a gimbal shape.
                    m.Torus(gua(.185f, 0, 0), Vector3.up, .036f, .0025f, s, 18, 4); m.Torus(gua(.185f, 0, 0), Vector3.forward, .036f, .0025f, s, 18, 4);
                    m.Tube(gua(-.17f, 0, 0), gua(-.2f, 0, 0), StrapThickF78, .004f, s, 8, true);
                    return true;
                case "RodOfRulership":
                    GearMat.Cloth(new Color(.6f, .08f, .1f), "weave");
                    m.Tube(gua(-.2f, 0, 0), gua(.23f, 0, 0), .011f, .011f, g, 10, true);
                    m.Tube(gua(-.13f, 0, 0), gua(-.03f, 0, 0), .0125f, .0125f, GearMat.Leather(new Color(.34f, .07f, .09f)), 10, true);
                    m.Torus(gua(.215f, 0, 0), Vector3.right, .0145f, .003f, g, 12, 4); m.Ball(gua(.255f, 0, 0), .027f, g, 14);
                    m.Torus(gua(.255f, 0, 0), Vector3.right, .0278f, .0032f, g, 22, 4); m.Torus(gua(.255f, 0, 0), Vector3.up, .0278f, .0026f, g, 22, 4);
                    m.Gem(gua(.292f, 0, 0), Vector3.right, .0135f, GearMat.Gem(new Color(.1f, .35f, .9f), .8f), 7, .45f, .9f, .55f, 1);
                    m.Ball(gua(-.212f, 0, 0), .016f, g, 10);
                    // The silver rings land at x = -.17 and -.125, and the third lands at -.17 +
                    // .09 + .05 = -.03. The extra .05 for i = 2 moves that ring to the top end of
                    // the leather grip (-.13 to -.03).
                    for (int i = 0; i < 3; i++) m.Torus(gua(-.17f + i * .045f + (i == 2 ? .05f : 0f), 0, 0), Vector3.right, .0125f, .0022f, s, 12, 4);
                    return true;
                case "RodOfResurrection":
                    var cross = GearMat.Shine(new Color(1, .95f, .6f), 1.4f);
                    m.Tube(gua(-.18f, 0, 0), gua(.2f, 0, 0), .011f, .009f, GearMat.Metal_(new Color(.9f, .9f, .86f), .5f), 10, true);
                    for (int i = 0; i < 2; i++)
                    {
                        // sg mirrors each arc to +y and then -y.
                        float sg = i == 0 ? 1 : -1; var arc = new List<Vector3>();
                        // Each arc has nine points from x = .19 to .29 and fans outward from y =
                        // ±.015 to ±.085.
                        for (int k2 = 0; k2 <= 8; k2++) { float t = k2 / 8f; arc.Add(gua(.19f + t * .1f, sg * (.015f + .07f * t), 0)); }
                        m.Path(arc, u => Mathf.Lerp(.008f, .0016f, u), g, 6, true, 1f);
                        // Rays start only at interior arc points 1 to 5, so the ends of the arc
                        // stay bare.
                        for (int k2 = 1; k2 < 6; k2++) m.Tube(arc[k2], arc[k2] + gua(.025f, sg * StrapThickF78, 0), .003f, .0006f, cross, 4, true);
                    }
                    m.Ball(gua(.22f, 0, 0), .017f, cross, 10); m.Torus(gua(.26f, 0, 0), Vector3.right, .02f, .0025f, cross, 16, 4);
                    m.Tube(gua(-.18f, 0, 0), gua(-.21f, 0, 0), .011f, .004f, g, 8, true); m.Torus(gua(-.12f, 0, 0), Vector3.right, .0125f, .0025f, g, 12, 4);
                    return true;

                case "ImmovableRod":
                    // The rod uses six-sided tubes, giving it a hexagonal section. The second tube
                    // has the same length and a smaller radius.
                    m.Tube(gua(-.12f, 0, 0), gua(.12f, 0, 0), .018f, .018f, ir, 6, true);
                    m.Tube(gua(-.12f, 0, 0), gua(.12f, 0, 0), .015f, .015f, GearMat.Metal_(new Color(.45f, .45f, .5f), .8f), 6, true);
                    m.Box(gua(-.015f, 0, 0), V(.012f, .014f, .045f), GearMat.Shine(new Color(1, .25f, .15f), 1));
                    m.Box(gua(0, .021f, 0), V(.03f, .012f, .026f), GearMat.Shine(new Color(1, .25f, .15f), .9f));
                    m.Ball(gua(0, .027f, 0), .006f, GearMat.Shine(Color.white, 1.2f), 6);
                    m.Torus(gua(.1f, 0, 0), Vector3.right, .02f, .003f, s, 6, 4);
                    m.Torus(gua(-.1f, 0, 0), Vector3.right, .02f, .003f, s, 6, 4);
                    return true;
                default:
                    // Gold and white are the defaults, and an unknown id returns false before any
                    // ring geometry is emitted.
                    Color metal = GearMat.Gold, c0 = Color.white; string rune = null;
                    switch (id)
                    {
                        case "RingAnimalInfluence": metal = GearMat.Bronze; c0 = new Color(.4f, .8f, .3f); rune = "paw"; break;
                        case "RingShootingStars": metal = GearMat.Silver; c0 = new Color(.9f, .95f, 1); rune = "star"; break;
                        case "RingTelekinesis": metal = GearMat.Silver; c0 = new Color(.5f, .5f, 1); rune = "float"; break;
                        case "RingXRayVision": metal = GearMat.Gold; c0 = new Color(.4f, 1, .85f); rune = "eye"; break;
                        case "RingElementalCommand": metal = GearMat.Gold; c0 = new Color(1, .45f, .15f); rune = "four"; break;
                        case "RingThreeWishes": metal = GearMat.Gold; c0 = new Color(.6f, .3f, .95f); rune = "three"; break;
                        default: return false;
                    }
                    var band = GearMat.Metal_(metal, .75f); var gem = GearMat.Gem(c0, .8f); var gemGlow = GearMat.Shine(c0, 1.1f);
                    // The band lies in the xy plane (its axis is z), is centred at RingY and has
                    // radius RingR. Setting-related parts are placed at y ≈ .047 to .0625.
                    m.Torus(V(0, RingY, 0), Vector3.forward, RingR, .0045f, band, 28, 8);
                    Vector3 c = V(0, .055f, 0);
                    switch (rune)
                    {
                        // Five gem rays are spaced 72° (1.2566 rad) apart starting at 90°, so one
                        // ray points straight up, and a glowing centre ball sits where they meet.
                        case "star": for (int i = 0; i < 5; i++) { float a = i * 1.2566f + 1.57f; m.Tube(c, c + V(Mathf.Cos(a) * .022f, Mathf.Sin(a) * .022f, 0), .0075f, .0012f, gem, 6, true); } m.Ball(c, .007f, gemGlow, 8); break;
                        case "float":
                            m.Ball(c + V(0, .016f, 0), .01f, gem, 10);
                            m.Torus(c + V(0, .016f, 0), Vector3.up, .015f, .0015f, band, 16, 4);
                            m.Torus(c + V(0, .016f, 0), Vector3.forward, .015f, .0015f, band, 16, 4);
                            for (int i = 0; i < 3; i++) m.Tube(c + V((i - 1) * .005f, 0, 0), c + V((i - 1) * .005f, .008f, 0), .0014f, .0014f, band, 4, true);
                            break;
                        case "eye": m.Ellipsoid(c + V(0, .002f, 0), V(.018f, 0, 0), V(0, .010f, 0), V(0, 0, .008f), new GearMat(new Color(.95f, .95f, .9f), 0, .8f, 0, null), 12, -Mathf.PI / 2, Mathf.PI / 2, 0, 0f, Mathf.PI * 2, false); m.Ball(c + V(0, .002f, .006f), .0065f, gem, 8); m.Ball(c + V(0, .002f, .011f), .0028f, new GearMat(Color.black, 0, .9f, 0, null), 6); break;
                        // Four small gems sit in a cross at radius .014. Their hues are 0, .12,
                        // .24 and .36, one colour per gem.
                        case "four": for (int i = 0; i < 4; i++) { float a = i * 1.5708f; m.Gem(c + V(Mathf.Cos(a) * .014f, Mathf.Sin(a) * .014f, 0), Vector3.forward, .0065f, GearMat.Gem(Color.HSVToRGB(i * .12f, .8f, 1), .8f), 6, .45f, .9f, .55f, 1); } m.Ball(c, .005f, band, 6); break;
                        // A flat plate carries three gem cups at x = -.0165, 0 and .0165, each
                        // with a raised lip ring. Beads sit between the cups at ±.0083 and at the
                        // outer ends at ±.0255.
                        case "three": m.Ellipsoid(V(0,.0545f,0),V(.027f,0,0),V(0,.0055f,0),V(0,0,.0105f),band,12,-Mathf.PI/2,Mathf.PI/2,0,0f,Mathf.PI*2,false); for(int i=0;i<3;i++){Vector3 cp=V((i-1)*.0165f,.0575f,0);m.Tube(cp-V(0,.0035f,0),cp+V(0,.0022f,0),.0098f,.0086f,band,14,true);m.Ellipsoid(cp+V(0,.0012f,0),V(.0086f,0,0),V(0,.0092f,0),V(0,0,.0086f),gem,16,-Mathf.PI/2,Mathf.PI/2,0,0f,Mathf.PI*2,false);m.Torus(cp+V(0,.0022f,0),Vector3.up,.0088f,.0012f,band,14,4);} foreach(float x in new[]{-.0083f,.0083f})m.Ball(V(x,.0585f,0),.0024f,band,6); m.Ball(V(-.0255f,.0575f,0),.0024f,band,6);m.Ball(V(.0255f,.0575f,0),.0024f,band,6); break;
                        case "paw": m.Ball(c, .011f, gem, 10); for (int i = 0; i < 3; i++) m.Ball(c + V((i - 1) * .011f, .011f, 0), .005f, gem, 8); m.Ball(c, .003f, gemGlow, 6); break;
                    }
                    // The "three" and "float" designs have their own mounting, so only the other
                    // runes get this bezel and four diagonal claws.
                    if (rune != "three" && rune != "float")
                    {
                        m.Ellipsoid(V(0,.0545f,0),V(.013f,0,0),V(0,.006f,0),V(0,0,.011f),band,10,-Mathf.PI/2,Mathf.PI/2,0,0f,Mathf.PI*2,false);
                        for(int i=0;i<4;i++){float a=i*1.5708f+.785f;m.Tube(V(Mathf.Cos(a)*.012f,.0535f,Mathf.Sin(a)*.0075f),V(Mathf.Cos(a)*.0105f,.0625f,Mathf.Sin(a)*.0065f),.0018f,.001f,band,5,true);}
                    }
                    // A shoulder ellipsoid as wide as RingR joins the band to the setting for
                    // every ring.
                    m.Ellipsoid(V(0,.047f,0),V(RingR,0,0),V(0,.006f,0),V(0,0,.011f),band,10,-Mathf.PI/2,Mathf.PI/2,0,0f,Mathf.PI*2,false);
                    return true;
            }
        }

        /// <summary>
        /// Returns the strap radius at the front (π/2) pushed out by 0.006 per unit of k, which
        /// places something just outside the strap surface.
        /// </summary>
        public static float StrapFrontOuterF78(float[] waist, float rx, float rz, float k)
        {
            return StrapRadiusF78(waist, rx, rz, Mathf.PI / 2, k) + 0.006f * k;
        }

        /// <summary>
        /// p is the strap point at angle a. The tangent comes from a central difference of ±0.01
        /// rad, and the normal is that tangent turned in the xz plane. For a circle, a = 0 gives a
        /// tangent of about (0, 0, 1) and a normal of (1, 0, 0), which points outward.
        /// </summary>
        public static void StrapPointF78(float[] waist, float rx, float rz, float a, float k, out Vector3 p, out Vector3 nrm)
        {
            float eps = 0.01f;
            Vector3 P(float aa) { float rr = StrapRadiusF78(waist, rx, rz, aa, k); return new Vector3(Mathf.Cos(aa) * rr, 0, Mathf.Sin(aa) * rr); }
            p = P(a); Vector3 t = (P(a + eps) - P(a - eps)).normalized; nrm = new Vector3(t.z, 0, -t.x);
        }

        /// <summary>
        /// Flattens the front of the base radius into a straight segment. capped/cos(af) is the
        /// distance, at angle af from the front, to the line tangent to the base at 90°, so
        /// blending toward it makes a flat plate across the front.
        /// </summary>
        public static float StrapRadiusF78(float[] waist, float rx, float rz, float a, float k)
        {
            float b = StrapRadiusBaseF78(waist, rx, rz, a, k),
            capped = StrapRadiusBaseF78(waist, rx, rz, Mathf.PI / 2, k);
            // af is the absolute angular distance from 90° in radians, between 0 and π.
            float af = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 90)) * Mathf.Deg2Rad;
            // Past 1.3 rad the base radius is used unchanged. This cutoff also keeps cos(af) at or
            // above about 0.27.
            if (af > 1.3f) return b;
            // e is the half-angle taken up by a flat span of half-width 0.1*k seen from distance
            // capped. Inside that angle the flattening applies in full.
            float e = Mathf.Atan(0.1f * k / capped);
            // t is 1 within e and then falls linearly to 0 over the next 0.7 rad. The smoothstep
            // on the next line softens both ends of that fall.
            float t = af <= e ? 1f : Mathf.Clamp01(1f - (af - e) / 0.7f);
            t = t * t *(3f - 2f * t);
            // At af = 0, t = 1 and b equals capped, so the result is capped. Max keeps the blended
            // target from ever going inside the base radius.
            return Mathf.Lerp(b, Mathf.Max(b, capped / Mathf.Cos(af)), t);
        }
        /// <summary>
        /// Uses the waist samples when they are given and an ellipse otherwise; only the sampled
        /// branch adds the 0.009*k offset.
        /// </summary>
        private static float StrapRadiusBaseF78(float[] waist, float rx, float rz, float a, float k)
        {
            if (waist != null)
            {
                // Wraps the angle into [0, 2π) and maps it to a fractional sample index. With 8
                // samples, a = π/2 gives q = 2 (exactly waist[2]) and q = 1.5 falls halfway
                // between waist[1] and waist[2]. The array must not be empty, because with zero
                // samples the integer modulo throws.
                float q = Mathf.Repeat(a, 2 * Mathf.PI) / (2 * Mathf.PI) * waist.Length, f = q - Mathf.Floor(q);
                // The modulo wraps the last sample back to the first, so the interpolation is
                // continuous across 2π.
                int i0 = Mathf.FloorToInt(q) % waist.Length, i1 = (i0 + 1) % waist.Length;
                float w = Mathf.Lerp(waist[i0], waist[i1], f);
                return w + 0.009f * k;
            }
            // This is the polar radius of an ellipse with semi-axis rx along x and rz along z: a =
            // 0 gives rx and a = π/2 gives rz.
            float ca = Mathf.Cos(a) * rz, sa = Mathf.Sin(a) * rx;
            return rx * rz / Mathf.Sqrt(ca * ca + sa * sa);
        }

        #region Giant belts
        public static bool IsGiantBeltF710(string id) { return id == "BeltStoneGiant" || id == "BeltCloudGiant"; }
        /// <summary>
        /// Only "BeltStoneGiant" gets the stone set; every other id, including non-giant ids, gets
        /// the cloud set.
        /// </summary>
        public static void GiantBeltMatsF710(string id, out GearMat band, out GearMat metal, out GearMat accent)
        {
            if (id == "BeltStoneGiant") { band = GearMat.Leather(new Color(.15f,.155f,.17f)); metal = GearMat.Metal_(GearMat.Iron,.40f); accent = GraniteWR(new Color(.5f,.56f,.7f),.20f); }
            else { band = GearMat.Leather(new Color(.28f,.47f,.8f)); metal = GearMat.Metal_(GearMat.Silver,.75f); accent = new GearMat(new Color(1,1,1),0,.3f,.3f,null); }
        }
        /// <summary>
        /// Calls at once for each of n slots placed around the ellipse, passing the point, the
        /// outward normal, a horizontal tangent and the slot index. Skipped slots keep their index,
        /// so the indices passed can have gaps.
        /// </summary>
        static void BandRing(float rx, float rz, int n, float skipDeg, Action<Vector3, Vector3, Vector3, int> at)
        {
            for (int a = 0; a < n; a++)
            {
                // Slots sit at half-step angles, so n = 8 gives 22.5°, 67.5°, 112.5° and so on,
                // and none falls exactly on an axis.
                float th = 2 * Mathf.PI * (a + .5f) / n;
                // Slots within skipDeg of 90° (the front) are skipped. With n = 8 and skipDeg =
                // 30, the slots at 67.5° and 112.5° are both 22.5° away and are left out.
                if (Mathf.Abs(Mathf.DeltaAngle(th * Mathf.Rad2Deg, 90)) < skipDeg) continue;
                var p = new Vector3(Mathf.Cos(th) * rx, 0, Mathf.Sin(th) * rz);
                // This is the normalized gradient of x²/rx² + z²/rz², which is the outward normal
                // of the ellipse at p.
                var ing = new Vector3(Mathf.Cos(th) / rx, 0, Mathf.Sin(th) / rz).normalized;
                // At angle 0 the normal is +x, and Cross(up, normal) gives the tangent -z.
                at(p, ing, Vector3.Cross(Vector3.up, ing).normalized, a);
            }
        }
        #endregion
    }
}
