/*
 * Builds procedural 3D models for crafting ingredients by appending geometry to a GearMesh. Two
 * dispatchers each check an id against their own id list and then switch on it; a true return
 * means a model was drawn into m. PotionPC2C10 builds each model inline from ellipsoids, tubes,
 * paths, tori, lathes, plates and boxes. PotionPC2C11 forwards each id to its own method, such as
 * OgreKnuckle11. Shared constants like RingY and StrapThickF78 appear as sizes in several models,
 * so changing one resizes parts across them. Push and Pop calls bracket transformed sections and
 * must stay balanced.
 */
namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns false without drawing for ids outside PC2C10Ids, and for listed ids that have no
        /// case below. Otherwise it appends one model to m and returns true.
        /// </summary>
        private static bool PotionPC2C10(GearMesh m, string id)
        {
            // The list check runs before the switch, so an id must be in PC2C10Ids and also have a
            // case label to be drawn.
            if (System.Array.IndexOf(PC2C10Ids, id) < 0) return false;
            switch (id)
            {
                case "GolemClay":
                {
                    var dark  = new GearMat(new UnityEngine.Color(0.55f, 0.40f, 0.29f), 0.00f, 0.62f, 0f, null);
                    var dark2 = new GearMat(new UnityEngine.Color(0.44f, 0.31f, 0.22f), 0.00f, 0.72f, 0f, null);
                    var sand  = new GearMat(new UnityEngine.Color(0.20f, 0.13f, 0.09f), 0.00f, 0.50f, 0f, null);
                    // c and e are the body's centre and radii. The lumps and details below are
                    // placed from them through OnEllipsoid, so changing e moves all of them.
                    var c = V(0f, 0.040f, 0f);
                    UnityEngine.Vector3 e = V(0.062f, 0.040f, 0.052f);
                    m.Ellipsoid(c, V(e.x, 0, 0), V(0, e.y, 0), V(0, 0, e.z), dark, 20);
                    // Seven lumps spaced evenly around the body. th steps by 1/7 of a full turn
                    // (6.2832 ≈ 2π) from a 0.40 rad start, and the -0.40 base in k's y part tilts
                    // them downward.
                    for (int i = 0; i < 7; i++)
                    {
                        float th = i / 7f * 6.2832f + 0.40f;
                        float R = 0.014f + 0.007f * Hs(i + 40);
                        UnityEngine.Vector3 k = V(UnityEngine.Mathf.Cos(th),
                                                   -0.40f + 0.30f * Hs(i + 50),
                                                   UnityEngine.Mathf.Sin(th));
                        UnityEngine.Vector3 pin = OnEllipsoid(c, e, k);
                        // Clamping pin.y to 0.8R keeps each lump's lowest point at or above y = 0,
                        // because its vertical radius is 0.8R. For example, R = 0.018 gives a
                        // minimum centre height of 0.0144.
                        pin.y = UnityEngine.Mathf.Max(pin.y, R * 0.8f);
                        // Every third lump (i = 0, 3, 6) uses the darker dark2 material.
                        m.Ellipsoid(pin, V(R * 1.25f, 0, 0), V(0, R * 0.8f, 0), V(0, 0, R), i % 3 == 0 ? dark2 : dark, 10);
                    }

                    // Mirrored pairs at s = ±0.40. The z direction is scaled by 0.85, so it
                    // becomes ±0.34.
                    foreach (float s in new[] { -0.40f, 0.40f })
                    {
                        m.Ellipsoid(OnEllipsoid(c, e, V(0.32f, 0.700f, s * 0.85f)),
                                     V(0.0115f, 0, 0), V(0, 0.011f, 0), V(0, 0, 0.028f), dark2, 10);
                        m.Ellipsoid(OnEllipsoid(c, e, V(0.56f, 0.700f, s * 0.85f)),
                                     V(0.019f, 0, 0), V(0, 0.0085f, 0), V(0, 0, 0.019f), sand, 10);
                    }

                    // The tube joins two points on the upper front. Its far end is lifted 0.0055
                    // and its radius grows from 0.009 to 0.016.
                    UnityEngine.Vector3 dot = OnEllipsoid(c, e, V(0.42f, 0.700f, 0f));
                    UnityEngine.Vector3 da = OnEllipsoid(c, e, V(0.86f, 0.700f, 0f))
                                            + V(0.001f, 0.0055f, 0f);
                    m.Tube(dot, da, 0.009f, 0.016f, dark2, 8, true);
                    m.Ellipsoid(OnEllipsoid(c, e, V(1.30f, 0.700f, 0f)),
                                 V(StrapThickF78, 0, 0), V(0, 0.0075f, 0), V(0, 0, 0.033f), sand, 10);

                    // Three small marks on the back (x direction -1), at z directions -0.5, 0 and
                    // 0.5.
                    for (int k = 0; k < 3; k++)
                    {
                        m.Ellipsoid(OnEllipsoid(c, e, V(-1.00f, 0.55f, -0.5f + k * 0.5f)),
                                     V(0.004f, 0, 0), V(0, 0.011f, 0), V(0, 0, 0.0065f), dark2, 8);
                    }
                    return true;
                }
                case "HarpySongGland":
                {
                    UnityEngine.Vector3 c = V(0.022f, 0.028f, 0f);
                    // Radii of the main lobe, whose z radius is RingY. The vein rotation below
                    // divides by r.y, so r.y must stay non-zero.
                    UnityEngine.Vector3 r = V(0.040f, 0.028f, RingY);
                    var nodes = new GearMat(new UnityEngine.Color(0.56f, FoldW, FoldW), 0.0f, 0.60f, 0f, null);
                    var juice = new GearMat(new UnityEngine.Color(0.62f, 0.33f, 0.31f), 0.0f, 0.55f, 0f, null);
                    var vein = new GearMat(new UnityEngine.Color(0.30f, 0.10f, 0.16f), 0.0f, 0.50f, 0f, null);
                    var mint = Matte(0.76f, 0.64f, 0.56f, 0.40f);
                    var cordlet = Matte(0.88f, 0.80f, 0.72f, 0.40f);
                    var ribbon = GearMat.Leather(new UnityEngine.Color(0.24f, 0.17f, 0.11f));
                    m.Ellipsoid(c, V(r.x, 0, 0), V(0, r.y, 0), V(0, 0, r.z), nodes, 18);
                    m.Ellipsoid(V(-0.016f, 0.021f, 0f), V(0.018f, 0, 0), V(0, 0.0145f, 0), V(0, 0, 0.0155f), nodes, 12);
                    // Six droplets over the top. i·2.4 rad advances the angle by about 137.5° each
                    // time, so consecutive droplets land far apart. Each droplet is flattened to
                    // 0.32 of its radius in y.
                    for (int i = 0; i < 6; i++)
                    {
                        UnityEngine.Vector3 p = OnEllipsoid(c, r,
                            V(0.2f + UnityEngine.Mathf.Cos(i * 2.4f) * 0.7f,
                              0.75f,
                              UnityEngine.Mathf.Sin(i * 2.4f) * 0.8f));
                        float R = 0.0065f + 0.003f * Hs(i + 7);
                        m.Ellipsoid(p, V(R * 1.2f, 0, 0), V(0, R * 0.32f, 0), V(0, 0, R),
                                     juice, 8);
                    }

                    // Five veins with z0 from -0.8 to 0.8 in steps of 0.4. Each follows the cord's
                    // base curve, rotated about x by an angle that is 0 at t = 0 and grows with t,
                    // so all veins leave one point and fan out. Row 0 ends turned by
                    // -0.8·(r.z/r.y) rad.
                    for (int row = 0; row < 5; row++)
                    {
                        float z0 = -0.8f + row * 0.4f;
                        System.Collections.Generic.List<UnityEngine.Vector3> pts = Curve(t =>
                        {
                            float x = -0.024f - 0.056f * t;
                            // The height is 0.019 at t = 0 and falls to 0.0085 at t = 1, so the
                            // curve runs out along -x while dropping.
                            float rim = 0.0185f - 0.0105f * t * t + 0.0005f;
                            UnityEngine.Vector3 e = V(x, rim, 0.016f * t * t);
                            // The rotation mixes only y and z, turning the point about the x axis
                            // and leaving x unchanged.
                            float ang = z0 * (r.z / r.y) * t;
                            return new UnityEngine.Vector3(e.x,
                                e.y * UnityEngine.Mathf.Cos(ang) - e.z * UnityEngine.Mathf.Sin(ang),
                                e.y * UnityEngine.Mathf.Sin(ang) + e.z * UnityEngine.Mathf.Cos(ang));
                        }, 12);
                        // Vein radius tapers from 0.0016 at the start to 0.0006 at the end.
                        m.Path(pts, u => UnityEngine.Mathf.Lerp(0.0016f, 0.0006f, u), vein, 5, true);
                    }

                    // Unrotated copy of the vein curve. It is indexed up to cord[10] below, so
                    // Curve with 10 segments must return at least 11 points.
                    System.Collections.Generic.List<UnityEngine.Vector3> cord = Curve(t =>
                        V(-0.024f - 0.056f * t,
                           0.0185f - 0.0105f * t * t + 0.0005f,
                           0.016f * t * t), 10);
                    m.Path(cord, u => 0.0078f, mint, 12, true);
                    // Bands sit at points 2, 4, 6 and 8. Starting at 2 and stopping before 10
                    // keeps cord[i-1] and cord[i+1] in range for the central difference that
                    // orients each torus. The 0.0079 band radius is just above the cord's 0.0078.
                    for (int i = 2; i < 10; i += 2)
                    {
                        m.Torus(cord[i],
                                 (cord[i+1]-cord[i-1]).normalized,
                                 0.0079f, 0.0015f, cordlet, 14, 5);
                    }

                    m.Torus(cord[0] + V(0.002f, 0.0005f, 0),
                             UnityEngine.Vector3.right, 0.0095f, 0.0019f, ribbon, 14, 5);
                    // End cap aligned with the last segment. It starts 0.0015 back inside the cord
                    // and ends 0.0004 past its final point.
                    UnityEngine.Vector3 nip = cord[10];
                    UnityEngine.Vector3 nd = (cord[10]-cord[9]).normalized;
                    m.Tube(nip - nd * 0.0015f, nip + nd * 0.0004f, 0.0052f, 0.0052f, vein, 10, true);
                    return true;
                }
                case "SharkTooth":
                {
                    var ivory = Matte(0.93f, 0.91f, 0.84f, 0.55f);
                    var gum = Matte(0.62f, 0.56f, 0.46f, 0.35f);
                    var shadow = Matte(0.50f, 0.41f, 0.31f, 0.25f);
                    // len is the tooth's length along x and yb the height of its base line. w is
                    // passed through to Lathe.
                    float len = 0.062f, yb = 0.0085f, w = 0.36f;
                    // Profile radius along the tooth: 0.0315 at t = 0, about 0.0145 at t = 0.5 and
                    // 0.0005 at t = 1. The added 0.0005 keeps the tip radius above zero.
                    System.Func<float, float> fang = t =>
                        0.031f * UnityEngine.Mathf.Pow(1f - t, 1.15f) + 0.0005f;
                    UnityEngine.Matrix4x4 slant = UnityEngine.Matrix4x4.identity;
                    // With m20 set, the matrix adds 0.14·x to z, shearing the tooth sideways
                    // toward its tip. At the tip, x = 0.032, the shift is about 0.0045.
                    slant.m20 = 0.14f;
                    // Read right to left: move the base line y = yb to the origin, rotate 28°
                    // about x, then put it back raised by StrapThickF78.
                    UnityEngine.Matrix4x4 yaw = UnityEngine.Matrix4x4.Translate(V(0, yb + StrapThickF78, 0))
                        * UnityEngine.Matrix4x4.Rotate(UnityEngine.Quaternion.Euler(28f, 0, 0))
                        * UnityEngine.Matrix4x4.Translate(V(0, -yb, 0));
                    // yaw is pushed before slant. The first Pop below removes only slant, so the
                    // gum and shadows get the tilt without the shear, and the last Pop closes yaw.
                    m.Push(yaw);
                    m.Push(slant);
                    var silhouette = new System.Collections.Generic.List<UnityEngine.Vector2>();
                    // Fifteen samples (i = 0..14), each pairing radius fang(v) with distance len·v
                    // along the axis.
                    for (int i = 0; i <= 14; i++)
                    {
                        float v = i / 14f;
                        silhouette.Add(new UnityEngine.Vector2(fang(v), len * v));
                    }

                    // The tooth grows along +x from root, so its tip lies at root.x + len = 0.032,
                    // where the tiny ellipsoid rounds it.
                    UnityEngine.Vector3 root = V(-0.03f, yb, 0f);
                    m.Lathe(root, UnityEngine.Vector3.right, silhouette, ivory, 28, 1f, w);
                    m.Ellipsoid(root + V(len, 0, 0), V(0.0012f, 0, 0), V(0, 0.0007f, 0),
                                 V(0, 0, 0.0009f), ivory, 6);
                    // Serrations: 29 tubes per side, with t from 0.032 to 0.928 so they stop short
                    // of the tip. Each runs from 0.9 of the profile radius to 0.0017 beyond it,
                    // mirrored by s in the plane y = yb.
                    for (int a = 1; a < 30; a++)
                    {
                        float t = a / 30f * 0.96f;
                        float x = root.x + len * t;
                        float r = fang(t);
                        foreach (float s in new[] { -1f, 1f })
                        {
                            m.Tube(V(x, yb, s * r * 0.9f),
                                    V(x + 0.0012f, yb, s * (r + 0.0017f)),
                                    0.0013f, 0.0002f, ivory, 4, true);
                        }
                    }

                    m.Pop();
                    m.Ellipsoid(root,
                                 V(0.0042f, 0, 0), V(0, 0.0085f, 0), V(0, 0, 0.0318f),
                                 gum, 16);
                    // The z axis vector is multiplied by s, so the -1 side gets a mirrored
                    // ellipsoid.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        m.Ellipsoid(V(-0.0365f, yb - 0.0012f, s * 0.0145f),
                                     V(0.0085f, 0, 0), V(0, 0.0062f, 0),
                                     V(0, 0, s * 0.0158f), shadow, 14);
                    }

                    m.Pop();
                    return true;
                }
                case "WerebearHide":
                {
                    var brown = GearMat.Fur(new UnityEngine.Color(0.34f, 0.22f, 0.13f));
                    var cream = GearMat.Fur(new UnityEngine.Color(0.56f, 0.46f, 0.36f));
                    var douse = GearMat.Fur(new UnityEngine.Color(0.21f, 0.14f, 0.09f));
                    var ink = Matte(0.13f, 0.10f, 0.09f, 0.30f);
                    var bone = Matte(0.14f, WandGripTop, 0.10f, 0.55f);
                    var dry = Matte(0.45f, 0.33f, 0.23f, 0.20f);
                    var pupil = new GearMat(new UnityEngine.Color(RingY, RingY, RingY), 0.0f, 0.80f, 0f, null);
                    // Gaussian bulge of height amp at angle at, with width wd. DeltaAngle wraps
                    // the difference into -180..180, so -128 also matches 232 and the 180 bump
                    // covers -180.
                    System.Func<float, float, float, float, float> bump =
                        (deg, at, wd, amp) =>
                            amp * UnityEngine.Mathf.Exp(-UnityEngine.Mathf.Pow(
                                UnityEngine.Mathf.DeltaAngle(deg, at) / wd, 2f));
                    // Outline radius at a heading in degrees. The first term is the polar form of
                    // an ellipse with half-axes 0.125 on x and 0.085 on z, giving 0.125 at 0° and
                    // 0.085 at 90°. Bumps add a front bulge, four lobes at ±52° and ±128°, and a
                    // narrow one at 180°. At 52° the ellipse alone gives about 0.095, and the lobe
                    // lifts it to about 0.173.
                    System.Func<float, float> rad = deg =>
                    {
                        float th = deg * UnityEngine.Mathf.Deg2Rad;
                        float dx = UnityEngine.Mathf.Cos(th) / 0.125f;
                        float dz = UnityEngine.Mathf.Sin(th) / 0.085f;
                        float r = 1f / UnityEngine.Mathf.Sqrt(dx * dx + dz * dz)
                            + bump(deg, 0f, 14f, 0.035f)
                            + bump(deg, 52f, 12f, 0.078f) + bump(deg, -52f, 12f, 0.078f)
                            + bump(deg, 128f, 13f, 0.082f) + bump(deg, -128f, 13f, 0.082f)
                            + bump(deg, 180f, 6f, RingR)
                            + 0.0035f * UnityEngine.Mathf.Sin(deg * 0.31f);
                        return r;
                    };
                    System.Func<float, UnityEngine.Vector3> rim = deg =>
                    {
                        float th = deg * UnityEngine.Mathf.Deg2Rad;
                        float r = rad(deg);
                        return V(UnityEngine.Mathf.Cos(th) * r, 0.008f,
                                  UnityEngine.Mathf.Sin(th) * r);
                    };

                    var outline = new System.Collections.Generic.List<UnityEngine.Vector2>();
                    // 72 samples at 5° steps cover the turn without repeating 360°. Only x and z
                    // go into the 2D outline.
                    for (int i = 0; i < 72; i++)
                    {
                        UnityEngine.Vector3 p = rim(i * 5f);
                        outline.Add(new UnityEngine.Vector2(p.x, p.z));
                    }

                    m.Plate(outline, V(0, 0.007f, 0), UnityEngine.Vector3.right,
                             UnityEngine.Vector3.forward, StrapThickF78, brown, true, 6f);
                    m.Ellipsoid(V(-0.01f, StrapThickF78, 0),
                                 V(0.105f, 0, 0), V(0, 0.016f, 0), V(0, 0, 0.058f), brown, 18, 0f);
                    // Twelve spine tufts from x = -0.095 to 0.0865. Their y follows the ridge
                    // ellipsoid's top (centre x = -0.01, half-length 0.105) minus 0.0065, so each
                    // tuft roots inside it. Max keeps the square root's argument non-negative.
                    for (int i = 0; i < 12; i++)
                    {
                        float x = -0.095f + i * 0.0165f;
                        float y = StrapThickF78 + 0.0155f * UnityEngine.Mathf.Sqrt(
                            UnityEngine.Mathf.Max(0f, 1f - UnityEngine.Mathf.Pow((x + 0.01f) / 0.105f, 2f)));
                        Tuft(m, V(x, y - 0.0065f, 0), V(-0.8f, 0.55f, (Hs(i + 3) - 0.5f) * 0.5f), RingY, 0.0042f,
                              i % 3 == 0 ? cream : douse, 4, StrapThickF78, i * 5);
                    }

                    // Rim tufts at 26 even headings, pulled 0.014 inward along the outward normal
                    // n and pointed outward and slightly down.
                    for (int i = 0; i < 26; i++)
                    {
                        float deg = i / 26f * 360f;
                        UnityEngine.Vector3 e = rim(deg);
                        UnityEngine.Vector3 n = new UnityEngine.Vector3(e.x, 0, e.z).normalized;
                        // Headings within 20° of the front are skipped: i = 0, 1 and 25 (0°, about
                        // 13.8° and 346.2°), which leaves 23 tufts.
                        if (UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(deg, 0f)) < 20f) continue;
                        Tuft(m, e - n * 0.014f + V(0, -0.001f, 0), n + V(0, -0.10f, 0),
                              0.026f, 0.0038f, i % 3 == 0 ? cream : brown, 3, 0.011f, i * 7);
                    }

                    // These are the lobe angles used in rad, so they must change together with
                    // those bumps.
                    foreach (float deg in new[] { 52f, -52f, 128f, -128f })
                    {
                        UnityEngine.Vector3 e = rim(deg);
                        UnityEngine.Vector3 n = new UnityEngine.Vector3(e.x, 0, e.z).normalized;
                        // t = up × n is the horizontal tangent along the rim. It spreads the five
                        // claws (c = -2..2) 0.006 apart and forms the pad's long axis.
                        UnityEngine.Vector3 t = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, n);
                        m.Ellipsoid(e - n * 0.006f + V(0, 0.004f, 0), n * 0.018f,
                                     UnityEngine.Vector3.up * 0.0075f, t * 0.0225f, ink, 10);
                        for (int c = -2; c <= 2; c++)
                        {
                            HookClaw(m, e + n * 0.008f + t * (c * 0.006f) + V(0, 0.004f, 0),
                                      n, UnityEngine.Vector3.down, RingY, 0.0032f, bone);
                        }
                    }

                    // Head parts lie past the front of the outline at increasing x: head at 0.150,
                    // muzzle at 0.186, tip at 0.205.
                    m.Ellipsoid(V(0.150f, 0.018f, 0), V(0.036f, 0, 0), V(0, 0.018f, 0), V(0, 0, 0.032f), brown, 14);
                    m.Ellipsoid(V(0.186f, 0.015f, 0), V(0.021f, 0, 0), V(0, 0.0115f, 0), V(0, 0, 0.0155f), dry, 12);
                    m.Ellipsoid(V(0.205f, 0.019f, 0), V(0.0045f, 0, 0), V(0, 0.004f, 0), V(0, 0, 0.0065f), pupil, 8);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        m.Ellipsoid(V(0.165f, 0.0305f, s * 0.0165f), V(0.0038f, 0, 0), V(0, 0.003f, 0),
                                     V(0, 0, 0.0038f), pupil, 8);
                        m.Ellipsoid(V(0.127f, 0.029f, s * 0.027f), V(0.0065f, 0, 0),
                                     V(0, 0.0095f, 0), V(0, 0, 0.0095f), douse, 8);
                    }

                    return true;
                }
                case "OgreKnuckle":
                {
                    var bone = Matte(0.84f, 0.78f, 0.64f, 0.35f);
                    var lens = Matte(0.70f, 0.63f, 0.50f, 0.30f);
                    var dark = Matte(0.30f, 0.24f, 0.18f, 0.25f);
                    var shine = Matte(0.62f, 0.55f, 0.42f, 0.30f);
                    var rim = Matte(0.36f, WandGripTop, 0.10f, 0.30f);
                    m.Ellipsoid(V(0, 0.025f, 0), V(0.050f, 0, 0),
                                 V(0, 0.023f, 0), V(0, 0, RingY), bone, 18);
                    foreach (float x in new[] { -0.043f, 0.043f })
                    {
                        m.Ellipsoid(V(x, 0.025f, 0), V(0.011f, 0, 0),
                                     V(0, RingR, 0), V(0, 0, 0.026f), bone, 12);
                    }

                    // Four knobs on top. Their x values (-0.030 and RingY) and z values (±0.019)
                    // are scaled by 1.15 and 0.85 before use.
                    foreach (float x in new[] { -0.030f, RingY })
                    {
                        foreach (float H in new[] { -0.019f, 0.019f })
                        {
                            m.Ellipsoid(V(x * 1.15f, 0.036f, H * 0.85f),
                                         V(0.014f, 0, 0), V(0, 0.0105f, 0),
                                         V(0, 0, 0.0125f), bone, 12);
                        }
                    }

                    m.Ellipsoid(V(0, 0.0465f, 0), V(0.007f, 0, 0),
                                 V(0, 0.0022f, 0), V(0, 0, 0.022f), lens, 10);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        m.Ellipsoid(V(0, 0.026f, s * 0.0292f), V(RingR, 0, 0),
                                     V(0, 0.0095f, 0), V(0, 0, 0.0016f), shine, 10);
                    }

                    // Crack traced over the body. The x and y radii are the body's plus 0.0002,
                    // and a sin(12t) term in z makes the line zigzag as it climbs.
                    System.Collections.Generic.List<UnityEngine.Vector3> checker = Curve(t =>
                    {
                        return OnEllipsoid(V(0, 0.025f, 0),
                                            V(0.0502f, 0.0232f, 0.0302f),
                                            V(0.9f, -0.10f + 0.9f * t,
                                               -0.30f + 0.5f * t + 0.08f * UnityEngine.Mathf.Sin(t * 12f)));
                    }, 10);
                    m.Path(checker, u => 0.0009f, dark, 4, true);
                    m.Ellipsoid(V(0.039f, 0.043f, 0.013f), V(0.009f, 0, 0),
                                 V(0, 0.0045f, 0.0025f), V(0, 0.002f, 0.007f), rim, 8);
                    return true;
                }
                case "DuergarGreySteel":
                {
                    var steel = new GearMat(new UnityEngine.Color(0.30f, 0.32f, 0.36f), 0.85f, 0.46f, 0f, null);
                    var bright = new GearMat(new UnityEngine.Color(0.44f, 0.46f, 0.50f), 0.90f, 0.62f, 0f, null);
                    var rust = Matte(0.13f, 0.13f, 0.15f, 0.20f);
                    var deep = Matte(0.05f, 0.05f, 0.06f, 0.20f);
                    // g is the ingot height. The top ingot sits at y = g with its top face at 2g,
                    // so all heights scale with RingY.
                    float g = RingY;
                    // Two lower ingots at z = ±0.0245, each nudged ±0.0012 in x (s·0.05) so the
                    // pair is slightly offset.
                    foreach (float H in new[] { -0.0245f, 0.0245f })
                    {
                        float s = H;
                        // The trapezoid is 0.156 wide at the base and 0.132 at the top, extruded
                        // 0.044.
                        m.Plate(new[]
                        {
                            new UnityEngine.Vector2(-0.078f, 0), new UnityEngine.Vector2(0.078f, 0),
                            new UnityEngine.Vector2(0.066f, g), new UnityEngine.Vector2(-0.066f, g)
                        }, V(s * 0.05f, 0, s), UnityEngine.Vector3.right,
                             UnityEngine.Vector3.up, 0.044f, steel, seam: true);
                        m.Box(V(s * 0.05f, g, s), V(0.128f, 0.0016f, RingY), bright);
                        for (int i = 0; i < 3; i++)
                        {
                            // Three specks per ingot, placed 0.0222 further from the centre on the
                            // side given by s's sign.
                            float xr = -0.045f + i * 0.040f + StrapThickF78 * Hs(i + 11);
                            m.Ellipsoid(V(xr, StrapThickF78 + 0.008f * Hs(i + 21),
                                           s + UnityEngine.Mathf.Sign(s) * 0.0222f),
                                         V(0.009f, 0, 0), V(0, 0.005f, 0),
                                         V(0, 0, 0.0012f), rust, 7);
                        }
                    }

                    // A block centred at half height fills the gap between the lower ingots under
                    // the top one.
                    m.Box(V(0.002f, g * 0.5f, 0), V(0.024f, g, 0.06f), steel);
                    // Using forward as the first axis turns the top ingot crosswise over the lower
                    // pair. Its trapezoid is smaller: 0.140 at the base and 0.118 at the top.
                    m.Plate(new[]
                    {
                        new UnityEngine.Vector2(-0.070f, 0), new UnityEngine.Vector2(0.070f, 0),
                        new UnityEngine.Vector2(0.059f, g), new UnityEngine.Vector2(-0.059f, g)
                    }, V(0.004f, g, 0), UnityEngine.Vector3.forward,
                         UnityEngine.Vector3.up, 0.044f, steel, seam: true);
                    float top = 2 * g;
                    m.Box(V(0.004f, top, 0), V(RingY, 0.0016f, 0.114f), bright);
                    // Stamp centre, 0.0009 above the top face. The four-argument Box calls below
                    // take axis vectors, which lets the two side strokes lie diagonally.
                    UnityEngine.Vector3 ell = V(0.004f, top + 0.0009f, 0);
                    m.Box(ell, V(0.0016f, 0, 0), V(0, 0.0006f, 0), V(0, 0, 0.017f), deep);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        m.Box(ell + V(s * 0.0065f, 0, -0.0085f),
                               V(0.0075f, 0, s * 0.0065f), V(0, 0.0006f, 0),
                               V(-0.0011f * s, 0, 0.0011f), deep);
                    }

                    m.Box(ell + V(0, 0, 0.0135f), V(0.0095f, 0, 0), V(0, 0.0006f, 0),
                           V(0, 0, 0.0016f), deep);
                    return true;
                }
                default:
                    return false;
            }
        }
        /// <summary>
        /// Any listed id not matched by the first three cases falls to the default and draws
        /// ThievesTools11. So every id in PC2C11Ids returns true, unlike PotionPC2C10. OgreKnuckle
        /// has a case in both dispatchers, and which model a caller gets depends on which
        /// dispatcher it tries.
        /// </summary>
        private static bool PotionPC2C11(GearMesh m, string id)
        {
            if (System.Array.IndexOf(PC2C11Ids, id) < 0) return false;
            switch (id)
            {
                case "OgreKnuckle": OgreKnuckle11(m); return true;
                case "PortableHole": PortableHole11(m); return true;
                case "HealersKit": HealersKit11(m); return true;
                default: ThievesTools11(m); return true;
            }
        }
        /// <summary>
        /// Shaft lathed along x with a knuckle at its far end, plus details and ribbon wraps.
        /// Everything between Push and Pop is moved to (-0.05, 0.028, 0) and tilted -6° about z.
        /// The trailing ribbon drawn after Pop is placed without that transform.
        /// </summary>
        private static void OgreKnuckle11(GearMesh m)
        {
            var bone = Matte(0.80f, 0.76f, 0.67f, 0.32f);
            var knuck = Matte(0.62f, 0.55f, 0.43f, 0.28f);
            var cut = Matte(0.36f, 0.30f, 0.24f, 0.20f);
            var ribbon = GearMat.Leather(new UnityEngine.Color(0.24f, 0.15f, 0.09f));
            m.Push(UnityEngine.Matrix4x4.TRS(V(-0.05f, 0.028f, 0),
                                              UnityEngine.Quaternion.Euler(0, 0, -6f),
                                              UnityEngine.Vector3.one));
            var barrel = new System.Collections.Generic.List<UnityEngine.Vector2>();
            // Paired profile: z is the position along the axis and rr the radius there, so the two
            // arrays must have equal length. The radius rises from 0.0015 to a 0.029 peak at
            // 0.014, narrows to 0.017 at 0.056, then flares to 0.021 at 0.080.
            float[] z = { -0.006f, -0.0045f, -0.002f, 0f, 0.002f, 0.007f, 0.014f, 0.022f,
                          0.032f, 0.044f, 0.056f, 0.066f, 0.074f, 0.080f };
            float[] rr = { 0.0015f, 0.011f, 0.017f, 0.021f, 0.024f, 0.028f, 0.029f, 0.026f,
                           0.021f, 0.0175f, 0.017f, 0.0185f, 0.0205f, 0.021f };
            for (int i = 0; i < z.Length; i++)
            {
                barrel.Add(new UnityEngine.Vector2(rr[i], z[i]));
            }

            m.LatheS(UnityEngine.Vector3.zero, UnityEngine.Vector3.right, barrel, bone, 18, 1.12f, 0.92f);
            m.Ellipsoid(V(-0.0047f, 0, 0), V(0.0016f, 0, 0), V(0, 0.0085f, 0),
                         V(0, 0, 0.011f), Matte(0.74f, 0.70f, 0.60f, 0.30f), 14);
            // k sits at x = 0.088, just past the shaft's end at 0.080. Two lobes at z = ±0.0125
            // and a 0.0148-radius tube between them form the knuckle.
            UnityEngine.Vector3 k = V(0.088f, 0.001f, 0);
            foreach (float s in new[] { -1f, 1f })
            {
                m.Ellipsoid(k + V(0, 0, s * 0.0125f), V(0.0155f, 0, 0), V(0, 0.0185f, 0),
                             V(0, 0, 0.0135f), bone, 16);
            }

            m.Tube(k - V(0, 0, 0.009f), k + V(0, 0, 0.009f), 0.0148f, 0.0148f, knuck, 16, true);
            foreach (float s in new[] { -1f, 1f })
            {
                m.Ellipsoid(V(RingY, -0.003f, s * 0.019f), V(0.016f, 0, 0),
                             V(0, 0.008f, 0), V(0, 0, 0.004f), bone, 10);
            }

            m.Ellipsoid(V(0.050f, 0.016f, 0.004f), V(StrapThickF78, 0, 0),
                         V(0, 0.0025f, 0), V(0, 0, 0.008f), knuck, 10);
            m.Ellipsoid(V(StrapThickF78, 0.025f, -0.006f), V(0.008f, 0, 0),
                         V(0, 0.004f, 0), V(0, 0, StrapThickF78), knuck, 10);
            UnityEngine.Vector3[] teeth = { V(0.040f, 0.0165f, -0.006f), V(0.062f, 0.016f, 0.005f) };
            foreach (var orig in teeth)
            {
                m.Ball(orig, 0.0014f, cut, 6);
            }

            m.Path(new[]
            {
                V(0.070f, 0.019f, -0.004f), V(0.077f, 0.0205f, 0.001f),
                V(0.084f, 0.0185f, -0.002f), V(0.090f, 0.0175f, 0.003f)
            }, u => 0.0007f, cut, 4, true);

            // Three wraps from x = 0.047 to 0.0554, where the profile radius is about
            // 0.017–0.0175. The 0.0182 ring radius keeps them close to that surface.
            for (int i = 0; i < 3; i++)
            {
                m.Torus(V(0.047f + i * 0.0042f, 0f, 0),
                         UnityEngine.Vector3.right, 0.0182f, 0.0017f, ribbon, 16, 4);
            }

            // Ends the shaft transform before the loose ribbon end is drawn.
            m.Pop();
            m.Path(new[]
            {
                V(0.003f, StrapThickF78, 0.017f), V(0.006f, 0.004f, RingY),
                V(0.016f, 0.0018f, 0.044f), V(RingY, 0.0018f, 0.05f)
            }, u => 0.0016f, ribbon, 5, true);
            // Small loop at the end of the trailing ribbon, lying flat around the up axis.
            m.Torus(V(0.036f, 0.0018f, 0.052f), UnityEngine.Vector3.up, 0.0065f, 0.0016f, ribbon, 12, 4);
        }

    }
}
