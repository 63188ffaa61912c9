/*
 * Builds the meshes for scale, chitin and favour-style parts by appending primitive shapes
 * (plates, ellipsoids, tubes, tori, lathes, paths) to a shared GearMesh, choosing the recipe by a
 * part id string. Recognised ids add geometry and return true. Any other id adds nothing and
 * returns false, so a caller can try another builder. Materials arrive as parameters, and some
 * recipes mix extra ones from the spec's A and B colours. The int h only varies the MephitRime and
 * MagminCore layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Adds one part's geometry to m and returns true, or returns false with m untouched when
        /// the id is not handled here; sp.Size scales only the BuletteShellPlate and TarrasqueScale
        /// recipes, and MerfolkScale passes it to Shield, while the rest use fixed dimensions.
        /// </summary>
        private static bool PartsOwnForms2(GearMesh m, string id, PartSpec sp, int h, GearMat a, GearMat b, GearMat dk, GearMat glowB, GearMat metal)
        {
            float s = sp.Size;
            switch (id)
            {
                // ===== SCALES & CHITIN =====
                case "BuletteShellPlate":
                {
                    // With Size 1.3, f is 1 and the dome keeps its base 0.09/0.032/0.066
                    // proportions; Size 2.6 doubles all three.
                    float f = s / 1.3f;
                    DomePlate(m, 0.09f * f, 0.032f * f, 0.066f * f, a, dk, b, 6, 2);
                    return true;
                }
                case "AnkhegChitin":
                {
                    DomePlate(m, 0.07f, 0.026f, 0.05f, a, dk, b, 0, 3);
                    return true;
                }
                case "RemorhazChitin":
                {
                    DomePlate(m, 0.075f, 0.028f, 0.052f, a, dk, glowB, 0, 3);
                    return true;
                }
                case "TarrasqueScale":
                {
                    // three nesting lozenge plates, the smallest a blue spine-glint
                    float f = s / 1.4f;
                    // The outline runs along the top edge for i = 0..12 (13 points), then back
                    // along the bottom for i = 11..1 (11 points). This gives 24 points that share
                    // the two tip positions without repeating them. The half-width is
                    // wd*sin(t^0.7*pi)^0.8 plus 0.002, so at t = 0 the plate is 0.002 wide rather
                    // than a zero-width point. The widest spot sits where t^0.7 = 0.5, t ≈ 0.37,
                    // nearer the start than the middle.
                    Func<float, float, float, List<Vector2>> lozenge = (len, wd, x0) => {
                        var pts = new List<Vector2>();
                        for (int i = 0; i <= 12; i++)
                        {
                            float t = i / 12f;
                            pts.Add(new Vector2(x0 + len * t, wd * Mathf.Pow(Mathf.Sin(Mathf.Pow(t, 0.7f) * Mathf.PI), 0.8f) + 0.002f));
                        }
                        for (int i = 11; i >= 1; i--)
                        {
                            float t = i / 12f;
                            pts.Add(new Vector2(x0 + len * t, -(wd * Mathf.Pow(Mathf.Sin(Mathf.Pow(t, 0.7f) * Mathf.PI), 0.8f) + 0.002f)));
                        }
                        return pts;
                    };
                    // A colour 35% of the way from the spec's A colour toward B, used only for the
                    // top plate.
                    var blueM = new GearMat(Color.Lerp(sp.A, sp.B, 0.35f), 0f, .45f, 0f, null);
                    // The three plates rise in y (0.011, 0.026, 0.039) and thin out (0.022, 0.017,
                    // 0.014) while their starts move forward. With f = 1 the far ends land at
                    // 0.085, 0.083 and 0.072, so each smaller plate sits inside the one below.
                    m.Plate(lozenge(0.17f * f, 0.062f * f, -0.085f * f), V(0f, 0.011f, 0f), Vector3.right, Vector3.forward, 0.022f, dk);
                    m.Plate(lozenge(0.135f * f, 0.05f * f, -0.052f * f), V(0f, 0.026f, 0f), Vector3.right, Vector3.forward, 0.017f, a);
                    m.Plate(lozenge(0.09f * f, 0.034f * f, -0.018f * f), V(0f, 0.039f, 0f), Vector3.right, Vector3.forward, 0.014f, blueM);
                    // Three ridges are spaced in z and converge as they run forward. At t = 1
                    // their z offset is 45% of the start, e.g. 0.026 becomes about 0.0117.
                    foreach (float l in new[] { -0.026f, 0f, 0.026f })
                    {
                        var ridge = new List<Vector3>();
                        for (int i = 0; i <= 8; i++)
                        {
                            float t = i / 8f;
                            ridge.Add(V((-0.04f + 0.1f * t) * f, 0.036f, l * f * (1 - 0.55f * t)));
                        }
                        m.Path(ridge, u => Mathf.Lerp(.0045f, .0012f, u), b, 6);
                    }
                    return true;
                }
                case "PitFiendScale":
                {
                    ScaleCluster(m, 0.026f, RingR, RingR, 3, 4, a, b, dk);
                    return true;
                }
                case "PseudodragonScale":
                {
                    ScaleCluster(m, RingR, 0.016f, 0.016f, 2, 3, a, b, dk);
                    return true;
                }
                case "MerfolkScale":
                {
                    Shield(m, s * 1.1f, a, b, dk, 7);
                    return true;
                }
                // ===== FAIRY FAVOURS =====
                case "SpriteDust":
                {
                    // The Tube and Torus calls after the body build a tied neck, and the loop adds
                    // a trail of shrinking sparkle blobs.
                    var taleweave = new GearMat(sp.A, 0f, .15f, 0f, "weave");
                    var sparkle = GearMat.Shine(sp.B, .9f);
                    m.Ellipsoid(V(0, RingY, 0), V(0.04f, 0, 0), V(0, RingY, 0), V(0, 0, .032f), taleweave, 14, -Mathf.PI / 2, +Mathf.PI / 2);
                    m.Tube(V(RingY, RingY, 0), V(.066f, .031f, 0), .017f, StrapThickF78, taleweave, 10, true);
                    m.Torus(V(.047f, .0305f, 0), Vector3.right, .0155f, .0024f, dk, 14, 4);
                    m.Torus(V(.066f, .031f, 0), Vector3.right, .0125f, .003f, taleweave, 14, 4);
                    // Nine blobs step 0.011 along x from 0.07. Height shrinks with e = 1 - t, and
                    // depth falls by 7% of 0.009 per step, reaching 0.009*0.44 ≈ 0.004 at i = 8.
                    // The sine term wobbles each blob sideways in z.
                    for (int i = 0; i <= 8; i++)
                    {
                        float t = i / 8f, e = 1 - t;
                        m.Ellipsoid(V(.07f, .004f, 0) + V(i * .011f, .007f * e, .004f * Mathf.Sin(i * 1.3f)), V(.011f, 0, 0), V(0, .004f + .007f * e, 0), V(0,0,.009f*(1-i*.07f)), sparkle, 8, -Mathf.PI/2, Mathf.PI/2);
                    }
                    return true;
                }
                case "DryadAcorn":
                {
                    var wood = new GearMat(sp.B, 0f, .3f, 0f, "woodgrain");
                    m.Ellipsoid(V(0,RingY,0), V(WandPommel,0,0), V(0,RingY,0), V(0,0,RingY), a, 14, -Mathf.PI/2, Mathf.PI/2);
                    m.Tube(V(.043f,RingY,0), V(.062f,RingY,0), .0075f, .0012f, a, 6);
                    // The cap is a quarter ellipsoid (angle 0 to PI/2) of radius 0.031 centred
                    // just behind the nut. Its rim torus and the bumps below reuse that same 0.031
                    // radius and centre so they sit on the cap.
                    m.Ellipsoid(V(-.008f,RingY,0), V(0,.031f,0), V(-.031f,0,0), V(0,0,.031f), wood, 14, 0, Mathf.PI/2);
                    m.Torus(V(-.008f,RingY,0), Vector3.right, .031f, .0042f, dk, 20, 5);
                    // Three rows of six bumps give 18 balls. v = 0.3, 0.75 and 1.2 rad moves each
                    // row further back along -x. The u step of 1.047 rad spaces six bumps around,
                    // and each row is offset 0.5 rad so the rows stagger.
                    for (int ring = 0; ring < 3; ring++)
                        for (int i = 0; i < 6; i++)
                        {
                            float v = 0.3f + ring * 0.45f, u = i * 1.047f + ring * 0.5f;
                            m.Ball(V(-.008f - .031f*Mathf.Sin(v), RingY + .031f*Mathf.Cos(v)*Mathf.Cos(u), .031f*Mathf.Cos(v)*Mathf.Sin(u)), .0055f, dk, 6);
                        }
                    m.Tube(V(-0.037f, RingY, 0), V(-0.053f, .035f, 0), 0.0075f, 0.0055f, wood, 6);
                    return true;
                }
                case "SuccubusTear":
                {
                    var crystal = new GearMat(sp.A, .1f, .93f, .5f);
                    m.Ellipsoid(V(0,.003f,0), V(RingY,0,0), V(0,.003f,0), V(0,0,.027f), new GearMat(sp.A,0,.95f,.25f), 12, -Mathf.PI/2, Mathf.PI/2);
                    // The profile runs from a 0.0008 radius at the base to a 0.0008 radius at
                    // height 0.097, swelling in between, so the lathe closes to points at both
                    // ends.
                    var profile = new List<Vector2> { new Vector2(.0008f,0), new Vector2(RingR,.006f), new Vector2(RingY,RingR), new Vector2(RingY,.034f), new Vector2(.022f,.05f), new Vector2(StrapThickF78,.07f), new Vector2(.004f,.088f), new Vector2(.0008f,.097f) };
                    m.Lathe(V(0,.003f,0), Vector3.up, profile, crystal, 18);
                    m.Ball(V(0,.026f,.018f), .008f, GearMat.Shine(sp.B, .8f), 8);
                    // The lathe starts at y 0.003 and ends near 0.1. The loop torus at 0.109
                    // therefore sits just above the tip.
                    m.Torus(V(0,.109f,0), Vector3.forward, .0075f, .0017f, metal, 14, 4);
                    return true;
                }
                case "BalorEmber":
                {
                    var fire = new GearMat(sp.A, 0f, .5f, .85f);
                    var smoke = new GearMat(Color.Lerp(sp.A, Color.black, 0.85f), 0f, .25f, 0f, null);
                    var glowC = GearMat.Shine(sp.B, 1.1f);
                    Vector3 c = V(0,.036f,0);
                    m.Ellipsoid(c, V(.046f,0,0), V(0,.036f,0), V(0,0,.04f), fire, 14, -Mathf.PI/2, Mathf.PI/2);
                    m.Ellipsoid(V(RingR, RingY, RingR), V(RingY,0,0), V(0,RingY,0), V(0,0,RingY), fire, 12, -Mathf.PI/2, Mathf.PI/2);
                    Vector3[] tips = { V(.3f,.9f,.1f), V(-.5f,.7f,.4f), V(.8f,.4f,-.3f), V(-.2f,.5f,-.8f), V(.1f,.2f,.95f), V(-.9f,.3f,-.1f), V(.6f,.3f,.7f) };
                    // Each smoke plate is placed from the body centre c toward one entry of tips,
                    // with 0.036 matching the body's y radius.
                    for (int i = 0; i < tips.Length; i++) SurfPlate(m, c, tips[i], .036f, .017f, .006f, smoke);
                    // Three flame bands are spaced 2.1 rad apart. Each narrows to 60% of its 0.016
                    // base radius and wiggles by 0.004 in x. Their tops fall by 0.012 per band:
                    // 0.12, 0.108 and 0.096.
                    for (int k = 0; k < 3; k++)
                    {
                        float ang = k * 2.1f;
                        var band = new List<Vector3>();
                        for (int i = 0; i <= 8; i++)
                        {
                            float t = i / 8f;
                            band.Add(V(Mathf.Cos(ang)*0.016f*(1-t*0.4f) + 0.004f*Mathf.Sin(t*5+k), .05f + t*(.07f-k*.012f), Mathf.Sin(ang)*0.016f*(1-t*0.4f)));
                        }
                        m.Path(band, t => Mathf.Lerp(.013f, .0012f, Mathf.Pow(t, .8f)), glowC, 7);
                    }
                    return true;
                }
                case "MephitCinder":
                {
                    var ash = new GearMat(sp.A, 0f, .15f, 0f, "stone");
                    var spark = GearMat.Shine(sp.B, .9f);
                    // Each inner array holds a blob centre (x, y, z) followed by its x, y and z
                    // radii.
                    var blobs = new[] { new[]{0f,.028f,0f,.05f,.028f,.04f}, new[]{RingY,RingY,RingR,RingY,RingY,.028f}, new[]{-.034f,.024f,-.01f,RingY,.024f,RingY}, new[]{.004f,.04f,-.02f,.028f,.026f,RingY}, new[]{-.012f,.022f,RingY,.028f,.022f,.026f} };
                    for (int i = 0; i < blobs.Length; i++) m.Ellipsoid(V(blobs[i][0],blobs[i][1],blobs[i][2]), V(blobs[i][3],0,0), V(0,blobs[i][4],0), V(0,0,blobs[i][5]), ash, 10, -Mathf.PI/2, Mathf.PI/2);
                    Vector3[] chips = { V(.2f,1f,.2f), V(.9f,.4f,.3f), V(-.4f,.6f,.8f), V(.4f,.5f,-.9f), V(-.9f,.3f,-.2f) };
                    // Each entry pairs by index with chips, giving the point a spark chip grows
                    // from. The loop runs over chips.Length, so from needs at least as many
                    // entries.
                    Vector3[] from = { V(0,.028f,0), V(RingY,RingY,RingR), V(-.012f,.022f,RingY), V(.004f,.04f,-.02f), V(-.034f,.024f,-.01f) };
                    for (int i = 0; i < chips.Length; i++) SurfPlate(m, from[i], chips[i], .026f, .007f, .003f, spark);
                    return true;
                }
                case "MephitRime":
                {
                    var shard = new GearMat(sp.A, .1f, .9f, .15f);
                    var core = new GearMat(sp.B, 0f, .5f, 0f);
                    m.Ellipsoid(V(0,.01f,0), V(WandPommel,0,0), V(0,StrapThickF78,0), V(0,0,.04f), core, 14, -Mathf.PI/2, Mathf.PI/2);
                    for (int i = 0; i < 7; i++)
                    {
                        // h % 5 turns the whole cluster in one of five 0.2 rad steps, so parts
                        // with different h get differently rotated shards. A negative h gives a
                        // negative remainder in C# and turns the other way.
                        float yaw = i * 0.9f + (h % 5) * 0.2f;
                        // Pitch cycles through three values with i % 3, and length with (i*3) % 4.
                        // For i = 0..6 that multiplier gives 0, 3, 2, 1, 0, 3, 2, so neighbouring
                        // shards differ in length.
                        float pitch = .45f + WandGripTop * (i % 3), len = .06f + StrapThickF78 * ((i*3) % 4);
                        // The components satisfy cos²yaw·sin²pitch + cos²pitch + sin²yaw·sin²pitch
                        // = 1, so d is a unit direction and len alone sets the shard length.
                        Vector3 d = V(Mathf.Cos(yaw)*Mathf.Sin(pitch), Mathf.Cos(pitch), Mathf.Sin(yaw)*Mathf.Sin(pitch));
                        Vector3 start = V(Mathf.Cos(yaw) * StrapThickF78, .008f, Mathf.Sin(yaw) * StrapThickF78);
                        m.Tube(start, start + d * len, 0.011f, 0.0012f, shard, 6);
                    }
                    return true;
                }
                case "StormGiantPearl":
                {
                    var nacre = new GearMat(Color.Lerp(sp.A, Color.white, .2f), 0f, .45f, 0f);
                    var glow = new GearMat(Color.Lerp(sp.A, Color.white, .5f), .3f, .95f, .25f);
                    float rw = .070f, rh = .055f;
                    m.Ellipsoid(V(0,RingR,0), V(rw,0,0), V(0,RingR,0), V(0,0,rh), nacre, 18, -Mathf.PI/2, Mathf.PI/2);
                    // Nine ribs are spaced 40 degrees apart across the pearl's top. Each runs from
                    // the centre outward to 95% of the radii, so it stops short of the rim.
                    for (int ring = 0; ring < 9; ring++)
                    {
                        float u = ring / 9f * Mathf.PI * 2;
                        var pts = new List<Vector3>();
                        for (int i = 1; i <= 7; i++)
                        {
                            float f = i / 7f * 0.95f;
                            float x = Mathf.Cos(u) * rw * f, z = Mathf.Sin(u) * rh * f;
                            // The height follows the dome's upper surface (centre RingR, y radius
                            // RingR), pushed 3% outward so the rib sits on top rather than inside.
                            // Max(0, …) keeps the square root defined.
                            pts.Add(V(x, RingR + RingR * Mathf.Sqrt(Mathf.Max(0, 1 - f*f)) * 1.03f, z));
                        }
                        m.Path(pts, t => 0.0026f, b, 4);
                    }
                    m.Ball(V(0,.052f,0), .032f, glow, 18);
                    return true;
                }
                case "ChimeraFireGland":
                {
                    m.Ellipsoid(V(0,.036f,0), V(.06f,0,0), V(0,.036f,0), V(0,0,.04f), a, 16, -Mathf.PI/2, Mathf.PI/2);
                    for (int n = -2; n <= 2; n++)
                    {
                        // Each bump's height is taken from the body's top surface at that x,
                        // dropped 2% so it sinks in slightly. The square root stays defined only
                        // while 2*RingR does not exceed the body's 0.06 x radius.
                        float ox = n * RingR, y = 0.036f + 0.036f * Mathf.Sqrt(1 - (ox/.06f)*(ox/.06f)) * .98f;
                        m.Ellipsoid(V(ox,y,0), V(.011f,0,0), V(0,StrapThickF78,0), V(0,0,.01f), dk, 8, -Mathf.PI/2, Mathf.PI/2);
                    }
                    m.Ellipsoid(V(0,.058f,.034f), V(RingY,0,0), V(0,.008f,0), V(0,0,.01f), glowB, 8, -Mathf.PI/2, Mathf.PI/2);
                    var spout = new List<Vector3> { V(.04f,.04f,0), V(.065f,.05f,0), V(.085f,.07f,0), V(.096f,.098f,0) };
                    m.Path(spout, t => Mathf.Lerp(.016f, .010f, t), b, 10);
                    m.Torus(V(.096f,.1f,0), Vector3.up, .0135f, .004f, metal, 14, 5);
                    m.Ball(V(.096f,.097f,0), .0105f, glowB, 8);
                    return true;
                }
                case "HarpySongGland":
                {
                    for (int i = -1; i <= 1; i += 2)
                    {
                        m.Ellipsoid(V(0,RingY,i*.028f), V(RingY,0,0), V(0,.028f,0), V(0,0,.026f), a, 14, -Mathf.PI/2, Mathf.PI/2);
                        m.Ball(V(0,.054f,i*.024f), .007f, glowB, 8);
                    }
                    m.Tube(V(-.07f,RingY,0), V(.07f,RingY,0), StrapThickF78, StrapThickF78, b, 10);
                    for (int i = -3; i <= 3; i++) m.Torus(V(i*RingR,RingY,0), Vector3.right, .0132f, .0022f, dk, 12, 4);
                    m.Torus(V(.07f,RingY,0), Vector3.right, .014f, .003f, b, 12, 4);
                    return true;
                }
                case "GorgonBreathSac":
                {
                    var ring = new List<Vector2>();
                    // The 17-point profile bulges as sin(pi t)^0.6 and ripples ±10% through the
                    // sin(60t) term. It tapers from 1.1 to 0.75 of 0.033 along the length, and
                    // t*0.1 spans 0.1 along the axis.
                    for (int i = 0; i <= 16; i++) { float t = i/16f; ring.Add(new Vector2(0.001f + .033f*Mathf.Pow(Mathf.Sin(Mathf.PI*t), .6f) * (1+.1f*Mathf.Sin(t*60)) * (1.1f - .35f*t), t*.1f)); }
                    // The lathe runs along +x from -0.05, so the sac ends near 0.05, just before
                    // the neck tube starting at 0.036.
                    m.Lathe(V(-.05f,.034f,0), Vector3.right, ring, a, 16, 1f, 1f);
                    m.Tube(V(.036f,.034f,0), V(.062f,.034f,0), .011f, .009f, metal, 10);
                    m.Torus(V(.064f,.034f,0), Vector3.right, .011f, .003f, metal, 12, 5);
                    m.Ball(V(.063f,.034f,0), .008f, glowB, 8);
                    m.Torus(V(-.02f,.034f,0), Vector3.right, .0325f, .0025f, b, 18, 4);
                    return true;
                }
                case "GolemIronCore":
                {
                    var core = new GearMat(sp.A, .8f, .45f, 0f);
                    var iron = new GearMat(Color.Lerp(sp.A, Color.black, 0.3f), 0.85f, .35f, 0f);
                    var veins = new GearMat(sp.B, 0f, .5f, 1f);
                    Vector3 c = V(0, .04f, 0);
                    float cr = .036f;
                    m.Ball(c, cr, core, 20);
                    m.Torus(V(0,.011f,0), Vector3.up, .027f, .008f, iron, 20, 6);
                    foreach (float y in new[] { -.018f, .018f })
                    {
                        // This is the sphere's circle radius at height y, scaled up 1% so the belt
                        // rides on the surface. For cr 0.036 and y ±0.018, sqrt(0.001296 -
                        // 0.000324) ≈ 0.0312, giving about 0.0315.
                        float r = Mathf.Sqrt(cr * cr - y * y) * 1.01f;
                        m.Torus(c + V(0,y,0), Vector3.up, r, .0035f, iron, 24, 5);
                        // Eight rivets are spaced PI/4 apart. The upper belt's rivets are shifted
                        // 0.2 rad so they don't line up with the lower belt's.
                        for (int i = 0; i < 8; i++) { float a2 = i * Mathf.PI * .25f + (y>0?.2f:0); m.Ball(c + V(Mathf.Cos(a2)*r, y, Mathf.Sin(a2)*r), .0035f, core, 6); }
                    }
                    // Three great-circle bands with horizontal axes 60 degrees apart cross over
                    // the top. Their radius is 0.5% over cr so they show above the ball.
                    for (int k = 0; k < 3; k++) { float a3 = k * Mathf.PI / 3; m.Torus(c, V(-Mathf.Sin(a3),0,Mathf.Cos(a3)), cr*1.005f, .0028f, iron, 24, 5); }
                    m.Torus(c, V(.25f,1,.15f).normalized, cr*1.003f, .0045f, veins, 28, 6);
                    m.Ball(c + V(.014f,.0035f,cr*.97f), .006f, veins, 8);
                    return true;
                }
                case "MagminCore":
                {
                    var rock = new GearMat(sp.B, 0f, .5f, .9f);
                    Vector3 c = V(0,.046f,0);
                    m.Ellipsoid(V(0,.004f,0), V(.065f,0,0), V(0,.005f,0), V(0,0,.06f), rock, 14, -Mathf.PI/2, Mathf.PI/2);
                    m.Ball(c, .040f, rock, 16);
                    // Each value is the y component of a cap's direction from the core centre.
                    // Caps near 0.95 sit at the top, and caps near 0.25 sit low on the sides.
                    float[] caps = { .95f, .6f, .6f, .6f, .25f, .25f, .25f, .25f, .6f };
                    for (int i = 0; i < caps.Length; i++)
                    {
                        // Successive caps turn 2.4 rad (about 137.5 degrees) so they spread around
                        // without stacking. h*0.1 rotates the whole set for variety.
                        float a2 = i * 2.4f + h*.1f, yy = caps[i];
                        // With a horizontal magnitude of sqrt(1 - yy²), dir has unit length, so
                        // SurfPlate's 0.039 distance holds for every cap.
                        Vector3 dir = new Vector3(Mathf.Sqrt(1 - yy*yy) * Mathf.Cos(a2), yy, Mathf.Sqrt(1 - yy*yy) * Mathf.Sin(a2));
                        SurfPlate(m, c, dir, .039f, .024f, .007f, a);
                    }
                    return true;
                }
                case "HellHoundFireGland":
                {
                    Vector3 c = V(-.005f,.04f,0);
                    m.Ellipsoid(c, V(.05f,0,0), V(0,.040f,0), V(0,0,.042f), a, 16, -Mathf.PI/2, Mathf.PI/2);
                    m.Torus(V(.04f,.04f,0), Vector3.right, RingR, .006f, dk, 18, 5);
                    m.Ball(V(.047f,.04f,0), .014f, glowB, 10);
                    // Six spikes sit 60 degrees apart around the mouth. Each runs from a 0.02 ring
                    // at x 0.04 inward to a 0.010 ring at x 0.058, tapering from 0.004 to 0.0008.
                    for (int i = 0; i < 6; i++) m.Tube(V(.04f, .04f + .02f*Mathf.Cos(i*1.047f), .02f*Mathf.Sin(i*1.047f)), V(.058f, .04f + .010f*Mathf.Cos(i*1.047f), .010f*Mathf.Sin(i*1.047f)), .004f, .0008f, new GearMat(Color.Lerp(sp.B, Color.white, .6f), 0, .4f), 5);
                    for (int i = 0; i < 4; i++)
                    {
                        float ang = i * 1.6f + .4f;
                        var scurve = new List<Vector3>();
                        // t runs from 0.55 to 2.39 rad in nine steps. Each curve follows the body
                        // ellipsoid's radii scaled 1.01, so it sits just above the surface as it
                        // wraps around.
                        for (int k = 0; k <= 8; k++)
                        {
                            float t = .55f + k * .23f;
                            scurve.Add(c + V(Mathf.Cos(t) * .05f*1.01f, Mathf.Sin(t)*Mathf.Cos(ang)*.04f*1.01f, Mathf.Sin(t)*Mathf.Sin(ang)*.042f*1.01f));
                        }
                        m.Path(scurve, t => .0022f, glowB, 4);
                    }
                    return true;
                }
            }
            // An id not matched above falls through here with nothing added to m.
            return false;
        }
    }
}
