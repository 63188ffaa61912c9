/*
 * Builds 3D models for a set of potion ingredients, picked by a string id, by adding primitive
 * shapes to the GearMesh it is given: ellipsoids, tori, lathed profiles, tubes, swept paths,
 * ribbons, boxes, plates and lofts. PotionPartsRedo first asks IsPartsRedo whether the id belongs
 * to this set, and if not it returns false before adding anything. Each case builds its own
 * materials, adds its geometry straight to the mesh and returns true. Several cases share helpers
 * such as EyeBall, Ribbon, Glints, ProfR and BandFeather. The pelts wrap PotionKit in a scaled
 * Push/Pop frame, and the chest lid is built inside its own Push/Pop frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

public static partial class FefPotionModels
{
    /// <summary>
    /// Returns true only after a case below has added its model to m. Both the IsPartsRedo gate and
    /// the fall-through after the switch return false, and nothing is added to the mesh on either
    /// path.
    /// </summary>
    private static bool PotionPartsRedo(GearMesh m, string id)
    {
        if (!IsPartsRedo(id)) return false;
        // Shared dark material used by HagsEye, BasiliskEye and MoutherEye in the EyeBall slot
        // after the iris, and also for the hag eye's lash strands. SeaHagEye passes its own pale
        // material in that slot instead.
        GearMat blackEye = new GearMat(new Color(0.02f, 0.02f, 0.04f), 0f, 0.85f, 0f);
        // The centre is raised by exactly the radius of 0.032, so the bottom of the eyeball rests
        // on y = 0.
        Vector3 hagCenter = new Vector3(0f, 0.032f, 0f);
        float hagR = 0.032f;
        // front is not normalized here. It goes to EyeBall as it is, and only its horizontal part
        // sets the lash yaw below.
        Vector3 front = new Vector3(0.6f, 0.2f, 0.8f);
        switch (id)
        {
            case "HagsEye":
                // The all-seeing gem eye: a violet iris in a mossy shell, with moss motes and dark lashes.
                EyeBall(m, hagCenter, hagR, front,
                    Matte(0.86f, 0.87f, 0.76f, 0.55f),               // sclera
                    GearMat.Gem(new Color(0.52f, 0.16f, 0.66f), 0.25f), // iris
                    blackEye, 0.5f, false, 0.06f);
                GearMat mote = Matte(0.34f, 0.47f, 0.2f, 0.2f);
                GearMat moteDark = Matte(0.24f, 0.33f, 0.13f, 0.15f);
                // The shells use a sphere 6% larger than the eye, 0.032 × 1.06 = 0.03392, so they
                // sit just outside the eyeball surface instead of cutting into it.
                float mr = hagR * 1.06f;
                // the upper and lower moss shells, each with a rolled rim
                m.Ellipsoid(hagCenter, Vector3.right * mr, Vector3.up * mr, Vector3.forward * mr, mote, 16, 0.42f, Mathf.PI * 0.5f);
                m.Ellipsoid(hagCenter, Vector3.right * mr, Vector3.up * mr, Vector3.forward * mr, mote, 16, -Mathf.PI * 0.5f, -0.55f);
                // The rim is the sphere's circle at latitude 0.42: raised mr·sin 0.42 ≈ 0.0138,
                // with a ring radius of mr·cos 0.42 ≈ 0.0310. If the shell's 0.42 changes, these
                // two sin/cos terms must change with it.
                m.Torus(hagCenter + Vector3.up * Mathf.Sin(0.42f) * mr, Vector3.up, Mathf.Cos(0.42f) * mr, 0.0028f, mote, 20, 5);
                // The lower rim uses the same rule at -0.55 rad: lowered by ≈ 0.0177, with a ring
                // radius of ≈ 0.0289.
                m.Torus(hagCenter - Vector3.up * Mathf.Sin(0.55f) * mr, Vector3.up, Mathf.Cos(0.55f) * mr, 0.0026f, mote, 20, 5);
                for (int i = 0; i < 8; i++)
                {
                    // 0.785 is close to a quarter of π, so the eight motes go once around. The 0.2
                    // offset keeps the first mote off the +x axis.
                    float a = i * 0.785f + 0.2f;
                    // The latitude cycles through 0.75, 0.97 and 1.19 rad with i % 3. All of these
                    // are above the shell's 0.42 edge, so every mote lands on the upper moss
                    // shell.
                    float lat = 0.75f + (i % 3) * 0.22f;
                    // Spherical-to-Cartesian placement on the mr sphere. The mote radius
                    // alternates between 0.0042 (even i) and 0.0054 (odd i).
                    m.Ball(hagCenter + new Vector3(Mathf.Cos(a) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Sin(a) * Mathf.Cos(lat)) * mr,
                        0.0042f + (i % 2) * 0.0012f, moteDark, 6);
                }
                // atan2(0.8, 0.6) ≈ 0.927 rad, the horizontal heading of front, so the lashes
                // centre on the side the iris faces.
                float hagYaw = Mathf.Atan2(front.z, front.x);
                for (int k = -3; k <= 3; k++)                  // lashes along the upper rim
                {
                    // Seven lashes spaced 0.28 rad apart cover 0.927 ± 0.84 rad along the rim.
                    float ld = hagYaw + k * 0.28f;
                    Vector3 nd = new Vector3(Mathf.Cos(ld), 0f, Mathf.Sin(ld));
                    // Each lash root lies on the same latitude-0.42 circle as the upper rim torus,
                    // so the lashes grow from the rim.
                    Vector3 veilRoot = hagCenter + nd * Mathf.Cos(0.42f) * mr + Vector3.up * Mathf.Sin(0.42f) * mr;
                    // Each lash runs out along the radial direction nd and curls up by 0.005 at
                    // its end. It tapers from 0.0012 to 0.0004.
                    m.Path(new[] { veilRoot, veilRoot + nd * 0.006f + Vector3.up * 0.001f, veilRoot + nd * 0.01f + Vector3.up * 0.005f },
                        u => Mathf.Lerp(0.0012f, 0.0004f, u), blackEye, 4, true);
                }
                GearMat lashH = Matte(0.8f, 0.4f, 0.42f, 0.5f);
                // A thick tapering tail, 0.009 down to 0.0035, that starts just under and behind
                // the eye and sweeps back to z -0.075. Its lowest points sit at 0.032 - 0.0285 =
                // 0.0035, just above the ground.
                m.Path(new[]
                {
                    hagCenter + new Vector3(-0.012f, -0.006f, -0.022f),
                    hagCenter + new Vector3(-0.022f, -0.018f, -0.045f),
                    hagCenter + new Vector3(-0.004f, -0.027f, -0.07f),
                    hagCenter + new Vector3(0.018f, -0.0285f, -0.075f),
                    hagCenter + new Vector3(0.028f, -0.0285f, -0.06f)
                }, u => Mathf.Lerp(0.009f, 0.0035f, u), lashH, 8, true);
                return true;

            case "BasiliskEye":
                // The petrifying gaze: an amber slit-pupiled eye ringed with stone scales under a stony hood.
                Vector3 beCenter = new Vector3(0f, 0.034f, 0f);
                float beR = 0.032f;
                // front tipped up: normalized it is about (0, 0.287, 0.958).
                Vector3 beFront = new Vector3(0f, 0.3f, 1f);
                // beF is normalized because it builds the orthonormal frame below and scales
                // offsets measured in beR.
                Vector3 beF = beFront.normalized;
                EyeBall(m, beCenter, beR, beF,
                    Matte(0.9f, 0.88f, 0.78f, 0.55f),          // pale stony orb
                    GearMat.Gem(new Color(0.92f, 0.56f, 0.08f), 0.3f),  // amber iris
                    blackEye, 0.4f, true, 0.035f);
                GearMat stone = Matte(0.46f, 0.5f, 0.38f, 0.2f);
                GearMat stoneDk = Matte(0.32f, 0.38f, 0.26f, 0.2f);
                // A dark lower shell shifted 0.004 down and back. Its radii of 0.037 and 0.034
                // exceed beR, so it wraps the lower part of the eye.
                m.Ellipsoid(beCenter + new Vector3(0f, -0.004f, -0.004f), Vector3.right * 0.037f, Vector3.up * 0.034f, Vector3.forward * 0.037f, stoneDk, 16, -Mathf.PI * 0.5f, -0.25f);
                // Frame around the gaze. The cross product of beF with up gives (-0.958, 0, 0),
                // which normalizes to lAxis = (-1, 0, 0). beF must never be vertical, or this
                // vector is zero and the frame collapses.
                Vector3 left = Vector3.Cross(beF, Vector3.up);
                Vector3 lAxis = left.normalized;
                // Crossing lAxis with beF gives about (0, 0.958, -0.287). This is uAxis,
                // perpendicular to both lAxis and beF.
                Vector3 up2 = Vector3.Cross(lAxis, beF);
                Vector3 uAxis = up2.normalized;
                for (int i = 0; i < 12; i++)                   // stone scales around the limbus
                {
                    float a = i / 12f * Mathf.PI * 2f;
                    // The points go round an ellipse in the plane facing the gaze, with the
                    // vertical axis squashed to 0.85.
                    Vector3 nd = lAxis * Mathf.Cos(a) + uAxis * Mathf.Sin(a) * 0.85f;
                    // Each scale sits 0.5·beR = 0.016 forward along the gaze and 0.86·beR ≈ 0.0275
                    // out from it, forming a ring around the iris.
                    Vector3 pos = beCenter + beF * beR * 0.5f + nd * beR * 0.86f;
                    // The facing blends outward (0.8) and forward (0.6), so each scale tilts
                    // toward the viewer. The stone shades alternate by even and odd i.
                    m.Cabochon(pos, (nd * 0.8f + beF * 0.6f).normalized, 0.0105f, 0.0075f, 0.0045f, (i % 2 == 0) ? stone : stoneDk, 6);
                }
                // two stony lid plates above the eye
                int[] leds = { -1, 1 };
                for (int l = 0; l < leds.Length; l++)
                {
                    // leds of -1 and +1 tilt the two plates 0.45 toward each side of uAxis, so
                    // they sit left and right above the eye.
                    Vector3 side = (lAxis * leds[l] * 0.45f + uAxis).normalized;
                    m.Cabochon(beCenter + beF * beR * 0.25f + side * beR * 1.0f,
                        (side + beF * 0.3f).normalized, 0.014f, 0.01f, 0.006f, stone, 6);
                }
                // the unblinking gaze: a stony hood behind the eye, with a rim and studs
                m.Ellipsoid(beCenter, Vector3.right * beR * 1.1f, Vector3.up * beR * 1.1f, Vector3.forward * beR * 1.1f, stoneDk, 16, -0.3f, Mathf.PI * 0.5f, 0, Mathf.PI, Mathf.PI * 2f, false);
                // The rim uses the same 1.1·beR size as the hood, so it lines up with the hood's
                // edge.
                m.Torus(beCenter, Vector3.right * beR * 1.1f, Vector3.up * beR * 1.1f, 0.004f, stone, 20, 5);
                for (int i = 0; i < 6; i++)
                {
                    // Six studs from 0.4 to 2.65 rad. Sine stays positive over that range, so the
                    // arc runs over the top of the eye.
                    float ga = 0.4f + i * 0.45f;                    // arc beyond the eye's edge
                    // The same normalized vector gives both the position and the facing. Each stud
                    // sits on the 0.0352 sphere and faces straight out from the centre, and its
                    // -0.5 z puts it behind the eye.
                    m.Cabochon(beCenter + new Vector3(Mathf.Cos(ga) * 0.6f, Mathf.Sin(ga) * 0.75f, -0.5f).normalized * beR * 1.1f,
                        new Vector3(Mathf.Cos(ga) * 0.6f, Mathf.Sin(ga) * 0.75f, -0.5f).normalized, 0.009f, 0.007f, 0.003f, stone, 6);
                }
                return true;

            case "SeaHagEye":
                // The seeping seafloor eye: a small round eye rimmed in barnacles and
                // draped with trailing kelp strands.
                Vector3 shCenter = new Vector3(0f, 0.029f, 0f);
                // The radius equals the centre height, so this eye also rests on y = 0.
                float shR = 0.029f;
                EyeBall(m, shCenter, shR, new Vector3(0.55f, 0.25f, 0.8f),
                    Matte(0.6f, 0.66f, 0.54f, 0.6f),           // mildewed sclera
                    GearMat.Gem(new Color(0.9f, 0.92f, 0.88f), 0.2f),   // pale gull-grey iris
                    Matte(0.62f, 0.66f, 0.6f, 0.5f), 0.58f, false, 0.06f);
                GearMat barnacle = Matte(0.4f, 0.28f, 0.1f, 0.5f);
                GearMat shell = Matte(0.56f, 0.42f, 0.16f, 0.5f);
                // strands around the rim: direction, start and end angle, curl
                (Vector3 at, float ang, float tilt, float sign)[] bas =
                {
                    (new Vector3(1f, 0f, -0.1f), -0.33f, 1.33f, 1f),
                    (new Vector3(0.87f, 0f, -0.5f), -0.3f, 0.82f, -1f),
                    (new Vector3(0f, 0f, -1f), -0.32f, 0.4f, 1f)
                };
                // bk counts the strands 0, 1 and 2. It picks the material and shifts the
                // sheen-mark indices.
                int bk = 0;
                foreach ((Vector3 at, float ang, float tilt, float curl) in bas)
                {
                    Vector3 dir = at.normalized;
                    // c is the strand's start on a sphere of radius 0.029 + 0.0008 = 0.0298. For
                    // the first tuple, ang·π ≈ -1.037 rad, so c is about 0.509·0.0298 out along
                    // dir and 0.861·0.0298 down, which puts it near y 0.0033.
                    Vector3 c = shCenter + (Mathf.Cos(ang * Mathf.PI) * dir + Mathf.Sin(ang * Mathf.PI) * Vector3.up) * (shR + 0.0008f);
                    List<Vector3> pts = new List<Vector3>();
                    List<Vector3> nrm = new List<Vector3>();
                    // s counts down, so the ground points run from far to near: 0.036, 0.027,
                    // 0.018, then 0.009 out along dir. The strand starts on the ground and comes
                    // in toward the eye.
                    for (int s = 4; s >= 1; s--)
                    {
                        // Only c's horizontal position is kept, and y is forced to 0 before the
                        // vhn term is added.
                        var tip = new Vector3(c.x, 0f, c.z) + new Vector3(dir.x, 0f, dir.z) * (0.009f * s) + vhn(s * 0.25f, dir, curl);
                        pts.Add(tip);
                        nrm.Add(Vector3.up);
                    }
                    // Seventeen points climb the sphere from ang·π to tilt·π. Each point's normal
                    // is its radial direction, so the ribbon lies flat on the eye.
                    for (int k = 0; k <= 16; k++)
                    {
                        float pa = Mathf.Lerp(ang, tilt, k / 16f) * Mathf.PI;
                        var tan = Mathf.Cos(pa) * dir + Mathf.Sin(pa) * Vector3.up;
                        pts.Add(shCenter + tan * (shR + 0.0008f));
                        nrm.Add(tan);
                    }
                    // a strand that ends low trails on outward along the ground
                    var tipP = pts[pts.Count - 1];
                    // Worked through the tuples: the first ends at 1.33π, where sine is about
                    // -0.866, so its tip y is 0.029 - 0.0258 ≈ 0.0032 and it trails. The second
                    // ends at 0.82π, near y 0.045, and the third at 0.4π, higher still, so neither
                    // of those trails.
                    if (tipP.y < 0.006f)
                    {
                        for (int s = 1; s <= 4; s++)
                        {
                            // This is the tip's horizontal direction from the world origin.
                            // shCenter has x = z = 0, so it points straight away from the eye's
                            // axis.
                            var down = new Vector3(tipP.x, 0f, tipP.z).normalized;
                            pts.Add(new Vector3(tipP.x, 0f, tipP.z) + down * (0.009f * s) + vhn(s * 0.25f, dir, curl));
                            nrm.Add(Vector3.up);
                        }
                    }
                    // Strand 1 uses shell and the other two use barnacle.
                    Ribbon(m, pts, nrm, u => vho(u, bk), 0.002f, bk == 1 ? shell : barnacle);
                    for (int d = 0; d < 2; d++)                // barnacle sheen marks
                    {
                        // The mark indices are 6 and 13 for bk 0, 7 and 14 for bk 1, and 8 and 15
                        // for bk 2. With four ground points first, these all fall on the arc over
                        // the eye, and the bound check skips any mark past a strand's last point.
                        int di = 6 + d * 7 + bk;
                        // Each mark is pushed 0.0035 along that point's stored normal, so it sits
                        // on top of the ribbon.
                        if (di < pts.Count) m.Ellipsoid(pts[di] + nrm[di] * 0.0035f, Vector3.right * 0.0032f, Vector3.up * 0.0032f, Vector3.forward * 0.0032f, shell, 7);
                    }
                    bk++;
                }
                GearMat barnDk = Matte(0.74f, 0.72f, 0.64f, 0.2f);
                // Two small lathed cones: base radius 0.006 narrowing to about 0.002 over a height
                // of 0.006, each tilted outward from the eye.
                m.Lathe(shCenter + new Vector3(0.03f, -0.018f, 0.012f), new Vector3(0.7f, -0.5f, 0.4f).normalized,
                    new[] { new Vector2(0.006f, 0f), new Vector2(0.0045f, 0.005f), new Vector2(0.0018f, 0.006f) }, barnDk, 7);
                m.Lathe(shCenter + new Vector3(-0.026f, 0.006f, 0.012f), new Vector3(-0.9f, 0.3f, 0.3f).normalized,
                    new[] { new Vector2(0.006f, 0f), new Vector2(0.004f, 0.005f), new Vector2(0.0015f, 0.006f) }, barnDk, 7);
                return true;

            case "MoutherEye":
                // The mouther's eye: a large eye on fleshy lids, two small eyes and two toothed mouths.
                GearMat mlid = Matte(0.64f, 0.3f, 0.28f, 0.45f);
                GearMat mlidD = Matte(0.5f, 0.2f, 0.2f, 0.45f);
                GearMat mslit = Matte(0.8f, 0.44f, 0.4f, 0.55f);
                // The fleshy base: a wide, flattened ellipsoid whose top reaches 0.018 + 0.02 =
                // 0.038.
                m.Ellipsoid(new Vector3(0f, 0.018f, -0.006f), Vector3.right * 0.042f, Vector3.up * 0.02f, Vector3.forward * 0.036f, mlid, 14);
                // Slightly wider than the base but only 0.006 tall, so it shows as a band around
                // the base's lower part.
                m.Ellipsoid(new Vector3(0f, 0.004f, -0.006f), Vector3.right * 0.043f, Vector3.up * 0.006f, Vector3.forward * 0.037f, mslit, 14); // narrowed eyelid slit
                m.Ellipsoid(new Vector3(0.026f, 0.022f, -0.02f), Vector3.right * 0.016f, Vector3.up * 0.014f, Vector3.forward * 0.015f, mlidD, 10);
                m.Ellipsoid(new Vector3(-0.024f, 0.02f, -0.024f), Vector3.right * 0.015f, Vector3.up * 0.016f, Vector3.forward * 0.014f, mlid, 10);
                // The large eye has a radius of 0.026 at a height of 0.042. Its bottom, at 0.016,
                // sinks into the lid base.
                Vector3 mouCenter = new Vector3(0.004f, 0.042f, 0.004f);
                EyeBall(m, mouCenter, 0.026f, new Vector3(0.1f, 0.35f, 1f),
                    Matte(0.92f, 0.88f, 0.8f, 0.55f), GearMat.Gem(new Color(0.62f, 0.66f, 0.95f), 0.2f), blackEye, 0.5f, false, 0.06f);
                GearMat iris2 = Matte(0.8f, 0.08f, 0.08f, 0.4f);
                for (int i = 0; i < 8; i++)                    // red veins running over the eyeball
                {
                    // Eight veins spaced about a quarter of π apart, offset by 0.3.
                    float pr = i * 0.785f + 0.3f;
                    // Each vein starts behind the eye, where z is -0.45, and runs forward through
                    // points with z 0.55 and 0.78. Its radii of 0.0262 and 0.0264 keep it just on
                    // the 0.026 surface.
                    Vector3 nd = new Vector3(Mathf.Cos(pr) * 0.9f, Mathf.Sin(pr) * 0.9f, -0.45f).normalized;
                    Vector3 pl = new Vector3(Mathf.Cos(pr + 0.25f) * 0.6f, Mathf.Sin(pr + 0.25f) * 0.6f, 0.55f).normalized;
                    Vector3 pl2 = new Vector3(Mathf.Cos(pr + 0.1f) * 0.42f, Mathf.Sin(pr + 0.1f) * 0.42f, 0.78f).normalized;
                    m.Path(new[] { mouCenter + nd * 0.0262f, mouCenter + pl * 0.0264f, mouCenter + pl2 * 0.0264f },
                        u => Mathf.Lerp(0.0018f, 0.0008f, u), iris2, 4, true);
                }
                // The two small eyes have radii of 0.009 and 0.008 and sit low on one side and
                // high on the other.
                EyeBall(m, new Vector3(0.032f, -0.018f, -0.018f), 0.009f, new Vector3(1f, 0.6f, 0.3f),
                    Matte(0.9f, 0.86f, 0.78f, 0.5f), GearMat.Gem(new Color(0.3f, 0.5f, 0.75f), 0.2f), blackEye, 0.55f, false, 0.06f);
                EyeBall(m, new Vector3(-0.026f, 0.031f, -0.026f), 0.008f, new Vector3(-0.8f, 0.7f, -0.2f),
                    Matte(0.9f, 0.86f, 0.78f, 0.5f), GearMat.Gem(new Color(0.6f, 0.3f, 0.6f), 0.2f), blackEye, 0.55f, false, 0.06f);
                GearMat lip = Matte(0.42f, 0.1f, WandGripTop, 0.4f);
                GearMat teeth = Matte(0.9f, 0.86f, 0.7f, 0.4f);
                GearMat mouthDark = Matte(WandGripTop, RingR, RingY, 0.3f);
                // two toothed mouths on the lids: position and facing
                (Vector3 at, Vector3 dir)[] mouths =
                {
                    (new Vector3(-0.04f, 0.015f, 0.004f), Vector3.left),
                    (new Vector3(0.014f, 0.016f, RingY), new Vector3(0.3f, 0f, 1f).normalized)
                };
                foreach ((Vector3 mouthAt, Vector3 mouthDir) in mouths)
                {
                    // side is horizontal and across the mouth. For Vector3.left it works out to
                    // (0, 0, 1). mouthDir must never be vertical, or side becomes zero.
                    Vector3 side = Vector3.Cross(Vector3.up, mouthDir).normalized;
                    // The dark interior is 0.009 wide. The lip torus is 0.0105 wide, so it rings
                    // the interior.
                    m.Ellipsoid(mouthAt, side * 0.009f, Vector3.up * 0.0045f, mouthDir * 0.002f, mouthDark, 10);
                    m.Torus(mouthAt, side * 0.0105f, Vector3.up * 0.0062f, 0.0028f, lip, 16, 5);
                    for (int t = 0; t < 5; t++)
                    {
                        // The five teeth sit at -0.007, -0.0035, 0, 0.0035 and 0.007 along side,
                        // inside the lip.
                        Vector3 toothAt = mouthAt + side * (-0.007f + t * 0.0035f);
                        // Each tooth hangs from 0.0048 above the mouth centre down to 0.0005,
                        // nudged 0.001 outward, and narrows from 0.0016 to 0.0003.
                        m.Tube(toothAt + Vector3.up * 0.0048f, toothAt + Vector3.up * 0.0005f + mouthDir * 0.001f, 0.0016f, 0.0003f, teeth, 5);
                    }
                }
                return true;

            case "FrostGiantBraid":
                // A heavy frost braid: three icy strands twisting together, capped with a
                // steel band at one end and a leather tie at the other.
                float bl = 0.32f;
                float bs = 0.036f;
                GearMat fg1 = Matte(0.92f, 0.95f, 1f, 0.35f);
                GearMat fg2 = Matte(0.56f, 0.68f, 0.88f, 0.35f);
                GearMat fg3 = Matte(0.74f, 0.84f, 0.97f, 0.35f);
                for (int s = 0; s < 3; s++)                    // three ice strands
                {
                    List<Vector3> pts = new List<Vector3>();
                    // Fifty-five points per strand along the whole length.
                    for (int i = 0; i <= 54; i++)
                    {
                        float tt = i / 54f;
                        // Four full turns along the braid. Each strand is phased a third of a turn
                        // from the next, so the three interleave.
                        float th = tt * Mathf.PI * 2f * 4f + s * Mathf.PI * 2f / 3f;
                        // The twist shrinks from full size to 60% toward +x, so the braid narrows
                        // at the tied end.
                        float rr = Mathf.Lerp(1f, 0.6f, tt);
                        // y moves at twice the angular rate of z, so each strand traces a
                        // figure-eight-like cross-section and crosses its neighbours.
                        pts.Add(new Vector3(-bl * 0.5f + tt * bl, bs + Mathf.Sin(th * 2f) * 0.009f * rr, Mathf.Sin(th) * 0.012f * rr));
                    }
                    // The width tapers from 0.0185 to 0.0115. The materials are fg1 for strand 0,
                    // fg2 for strand 1 and fg3 for strand 2.
                    m.Path(pts, u => Mathf.Lerp(0.0185f, 0.0115f, u),
                        s == 1 ? fg2 : (s == 0 ? fg1 : fg3), 9);
                }
                GearMat steel = GearMat.Metal_(GearMat.Iron, 0.5f);
                GearMat boss = GearMat.Metal_(new Color(0.55f, 0.55f, 0.58f), 0.6f);  // polished end cap
                // cap = -0.16 + 0.014 = -0.146, just inside the braid's -x end.
                float cap = -bl * 0.5f + 0.014f;
                // The band's profile runs 0.018 along +x from cap - 0.009, so it spans x -0.155 to
                // -0.137 with a radius of 0.025–0.028.
                m.Lathe(new Vector3(cap - 0.009f, bs, 0f), Vector3.right,
                    new[] { new Vector2(0.025f, 0f), new Vector2(0.028f, 0.004f), new Vector2(0.028f, 0.014f), new Vector2(0.025f, 0.018f) }, steel, 18);
                // A radius of 0.0285 puts this ring just outside the band's widest radius of
                // 0.028.
                m.Torus(new Vector3(cap, bs, 0f), Vector3.right, 0.0285f, 0.0018f, boss, 18, 4);
                for (int i = 0; i < 7; i++)                    // a tassel of ice strands out of the cap
                {
                    float tA = i / 7f * Mathf.PI * 2f;
                    // Seven strands fan from inside the cap to x -0.2. Their ends are spread round
                    // an ellipse 0.018 tall and 0.012 deep, and the colours alternate fg1 and fg2.
                    m.Tube(new Vector3(cap - 0.004f, bs, 0f), new Vector3(-bl * 0.5f - 0.04f, bs + Mathf.Sin(tA) * 0.018f, Mathf.Cos(tA) * 0.012f), 0.009f, 0.003f, (i % 2 == 0) ? fg1 : fg2, 7);
                }
                GearMat leatherBand = GearMat.Leather(new Color(0.36f, 0.22f, 0.1f));
                // hcap = 0.16 - 0.01 = 0.15. The leather band spans x 0.142 to 0.158.
                float hcap = bl * 0.5f - 0.01f;
                m.Lathe(new Vector3(hcap - 0.008f, bs, 0f), Vector3.right,
                    new[] { new Vector2(0.017f, 0f), new Vector2(0.018f, 0.008f), new Vector2(0.017f, 0.016f) }, leatherBand, 14);
                for (int i = 0; i < 6; i++)
                {
                    float hA = i / 6f * Mathf.PI * 2f;
                    // Six short tufts end at x 0.168, spread 0.016 in z but only 0.006 in y, and
                    // dip 0.004.
                    m.Tube(new Vector3(hcap, bs, 0f), new Vector3(bl * 0.5f + 0.008f, bs - 0.004f + Mathf.Sin(hA) * 0.006f, Mathf.Cos(hA) * 0.016f), 0.008f, 0.0018f, (i % 2 == 0) ? fg1 : fg3, 6);
                }
                GearMat ice = GearMat.Gem(new Color(0.5f, 0.8f, 1f), 0.55f);   // icicles hanging from the braid
                for (int i = 0; i < 10; i++)
                {
                    // Ten icicles from x ≈ -0.115 in steps of ≈ 0.025, with the last at about
                    // 0.109.
                    float along = -bl * 0.36f + i * bl * 0.078f;
                    // lift alternates the icicles between the +z and -z sides of the braid, and
                    // the tip leans further out the same way.
                    float lift = (i % 2 == 0) ? 1f : -1f;
                    Vector3 root = new Vector3(along, bs - 0.006f, lift * 0.024f);
                    // The length cycles through 0.022, 0.025 and 0.028 with i % 3.
                    Vector3 tip = root + new Vector3(-0.006f, -0.022f - (i % 3) * 0.003f, lift * 0.016f);
                    m.Tube(root, tip, 0.0055f, 0.0004f, ice, 6);
                }
                for (int i = 0; i < 7; i++)                    // side frost
                {
                    // Seven frost spikes from x -0.096 to 0.096 in steps of 0.032, rising from the
                    // braid's top.
                    float alongs = -bl * 0.3f + i * bl * 0.1f;
                    Vector3 side = new Vector3(alongs, bs + 0.016f, (i % 2 == 0) ? 0.006f : -0.006f);
                    m.Tube(side, side + new Vector3(0.003f, 0.012f, (i % 2 == 0) ? 0.005f : -0.005f), 0.004f, 0.0004f, ice, 5);
                }
                return true;

            case "HydraBlood":
                // A flask of green venom with a corked neck, dripping stains and three serpent heads.
                Vector2[] hyBulb =
                {
                    new Vector2(0.001f, 0f), new Vector2(0.026f, 0.004f), new Vector2(0.04f, 0.03f),
                    new Vector2(0.036f, 0.058f), new Vector2(0.016f, 0.074f), new Vector2(0.001f, 0.075f)
                };
                m.Lathe(Vector3.zero, Vector3.up, hyBulb, TintGlass(0.1f, 0.44f, 0.15f, 0.2f), 20);
                // the glass neck with its lip and shoulder rims
                m.Tube(new Vector3(0f, 0.07f, 0f), new Vector3(0f, 0.106f, 0f), 0.0115f, 0.0105f, Glass, 12, true);
                // The lip ring is at the neck top, 0.106. The shoulder ring at 0.066 has a radius
                // of 0.0255, close to the bulb's radius there.
                m.Torus(new Vector3(0f, 0.106f, 0f), Vector3.up, 0.019f, 0.0025f, Glass, 14);
                m.Torus(new Vector3(0f, 0.066f, 0f), Vector3.up, 0.0255f, 0.0022f, Glass, 18);
                Glints(m, hyBulb, 0.019f, 0.05f, 2.2f);        // bubbles in the venom
                // the cork and its stain
                m.Tube(new Vector3(0f, 0.100f, 0f), new Vector3(0f, 0.111f, 0f), 0.0102f, 0.0115f, Cork, 10);
                GearMat bloodS = Matte(0.22f, 0.56f, 0.18f, 0.6f);
                m.Ellipsoid(new Vector3(0f, 0.111f, 0f), Vector3.right * 0.0145f, Vector3.up * 0.006f,
                    Vector3.forward * 0.0145f, bloodS, 12);
                for (int i = 0; i < 3; i++)                    // dripping streaks down the neck
                {
                    // da sets each streak's angle around the neck. Their ends step down to 0.09,
                    // 0.084 and 0.078.
                    float da = 0.4f + i * TalismanS_Worn;
                    m.Path(new[] { guh(0.013f, 0.118f, da), guh(0.0128f, 0.104f, da), guh(StrapThickF78, 0.09f - i * 0.006f, da) },
                        u => Mathf.Lerp(0.0028f, 0.0022f, u), bloodS, 5);
                    // The drop ball sits at the same end height as its streak, so it caps the run.
                    m.Ball(guh(0.0122f, 0.09f - i * 0.006f, da), 0.0032f, bloodS, 6);
                }
                GearMat hydraSkin = Matte(0.2f, 0.42f, 0.2f, 0.4f);
                GearMat hydraEye = GearMat.Shine(new Color(1f, 0.85f, 0.2f), 0.8f);
                for (int i = 0; i < 3; i++)                    // three serpent heads rising from the cork
                {
                    // 2.094 is about a third of a turn, so the three heads spread evenly round the
                    // cork.
                    float ha = 1.2f + i * 2.094f;
                    Vector3 dir = new Vector3(Mathf.Cos(ha), 0f, Mathf.Sin(ha));
                    Vector3 up = Vector3.up;
                    // Each neck rises from the cork top at 0.121 to 0.152, leaning out from 0.002
                    // to 0.016 along dir.
                    Vector3 neckTop = new Vector3(0f, 0.152f, 0f) + dir * 0.016f;
                    m.Path(new[] { new Vector3(0f, 0.121f, 0f) + dir * 0.002f, new Vector3(0f, 0.134f, 0f) + dir * 0.006f, new Vector3(0f, 0.146f, 0f) + dir * 0.009f, neckTop },
                        u => Mathf.Lerp(0.0042f, 0.0032f, u), hydraSkin, 7);
                    Vector3 head = neckTop + dir * 0.005f + up * 0.001f;
                    // across is the horizontal direction perpendicular to dir. It sets the head's
                    // width and separates the two eyes.
                    Vector3 across = Vector3.Cross(up, dir);
                    m.Ellipsoid(head, dir * 0.008f, up * 0.0042f, across * 0.0052f, hydraSkin, 9);
                    // The eyes sit 0.0036 to each side of the head's midline and slightly forward
                    // and up.
                    foreach (float es in new[] { -1f, 1f })
                        m.Ball(head + dir * 0.002f + up * 0.0028f + across * es * 0.0036f, 0.0013f, hydraEye, 5);
                    // The constant width of 0.0006 keeps the forked tongue thin from the snout out
                    // to 0.013.
                    m.Path(new[] { head + dir * 0.0075f, head + dir * 0.011f + up * 0.001f, head + dir * 0.013f - up * 0.001f },
                        u => 0.0006f, Matte(0.75f, WandGripTop, WandGripTop, 0.4f), 3);   // tongue
                }
                return true;

            case "PlesiosaurOil":
                // The profile is widest at 0.043 at a height of 0.05 and closes at 0.093.
                Vector2[] prBulb =
                {
                    new Vector2(0.001f, 0f), new Vector2(0.018f, 0.003f), new Vector2(0.042f, 0.025f),
                    new Vector2(0.043f, 0.05f), new Vector2(0.034f, 0.078f), new Vector2(0.014f, 0.092f),
                    new Vector2(0.001f, 0.093f)
                };
                m.Lathe(Vector3.zero, Vector3.up, prBulb, TintGlass(0.9f, 0.6f, 0.2f, 0.22f), 20);
                // the glass neck and rim
                m.Tube(new Vector3(0f, 0.088f, 0f), new Vector3(0f, 0.118f, 0f), 0.0125f, 0.0105f, Glass, 12);
                m.Torus(new Vector3(0f, 0.118f, 0f), Vector3.up, 0.0115f, 0.0026f, Glass, 14);
                Glints(m, prBulb, 0.022f, 0.07f, 2.4f);
                // the cork, topped with a flipper-shaped oilskin
                m.Tube(new Vector3(0f, 0.112f, 0f), new Vector3(0f, 0.127f, 0f), 0.0095f, 0.011f, Cork, 10);
                GearMat oilskin = Matte(0.28f, 0.44f, 0.5f, 0.45f);
                // The flipper outline spans x -0.013 to 0.012 at its base and rises to 0.026. It
                // is placed at 0.126, just under the cork top, on the right and up axes.
                m.Plate(new[] { new Vector2(-0.013f, 0f), new Vector2(0.012f, 0f), new Vector2(0.008f, 0.008f),
                    new Vector2(0f, 0.018f), new Vector2(-0.008f, 0.026f), new Vector2(-0.011f, 0.026f),
                    new Vector2(-0.01f, 0.012f) },
                    new Vector3(0f, 0.126f, 0f), Vector3.right, Vector3.up, 0.004f, oilskin);
                for (int i = 0; i < 3; i++)                    // ribs on the flipper
                    m.Tube(new Vector3(-0.006f + i * 0.004f, 0.128f, 0f), new Vector3(-0.009f + i * 0.003f, 0.142f - i * 0.004f, 0f), 0.0012f, 0.0008f, Matte(0.2f, 0.32f, 0.36f, 0.4f), 4);
                // twine wound around the body, tied off at the neck with a tag
                List<Vector3> wrap = new List<Vector3>();
                for (int k = 0; k <= 48; k++)
                {
                    // The twine climbs from 0.016 to 0.07 over 2.5 turns, with 49 points.
                    float tt = k / 48f;
                    float yy = Mathf.Lerp(0.016f, 0.07f, tt);
                    float th = tt * Mathf.PI * 2f * 2.5f;
                    // At each height the radius is ProfR(prBulb, yy) plus 0.0018, so the wrap
                    // follows the bulb's changing width.
                    float rr = ProfR(prBulb, yy) + 0.0018f;
                    wrap.Add(new Vector3(Mathf.Cos(th) * rr, yy, Mathf.Sin(th) * rr));
                }
                m.Path(wrap, u => 0.0024f, Twine, 5);
                // The bottom ring sits at 0.016, the wrap's start, with a slightly larger offset
                // of 0.0022.
                m.Torus(new Vector3(0f, 0.016f, 0f), Vector3.up, ProfR(prBulb, 0.016f) + 0.0022f, 0.0026f, Twine, 20);
                // The neck tie has a radius of 0.0128, the same x at which the hanging cord
                // starts.
                m.Torus(new Vector3(0f, 0.1f, 0f), Vector3.up, 0.0128f, 0.0016f, Twine, 14, 4);
                m.Path(new[] { new Vector3(0.0128f, 0.1f, 0f), new Vector3(0.024f, 0.088f, StrapThickF78), new Vector3(0.032f, 0.074f, 0.016f) }, u => 0.0014f, Twine, 4);
                Vector3 tagN = new Vector3(0.035f, RingR, RingR).normalized;
                // The tag hangs just below where the cord ends, at (0.032, 0.074, 0.016). Its
                // first axis is horizontal and perpendicular to tagN, and its second is up.
                m.Plate(new[] { new Vector2(0f, StrapThickF78), new Vector2(0.01f, 0.004f), new Vector2(0.008f, -0.01f),
                    new Vector2(0f, -0.016f), new Vector2(-0.008f, -0.01f), new Vector2(-0.01f, 0.004f) },
                    new Vector3(0.034f, 0.064f, 0.019f), Vector3.Cross(Vector3.up, tagN).normalized, Vector3.up, 0.0025f, Matte(0.22f, 0.42f, 0.46f, 0.6f));
                return true;

            case "AbolethMucus":
                // The profile pinches to 0.034 at 0.06 and flares back to 0.036 at 0.066, forming
                // the jar's lip. The rim torus below sits at that 0.066 height.
                Vector2[] abm =
                {
                    new Vector2(0.001f, 0f), new Vector2(0.036f, 0.003f), new Vector2(0.044f, 0.025f),
                    new Vector2(0.042f, 0.052f), new Vector2(0.034f, 0.06f), new Vector2(0.036f, 0.066f),
                    new Vector2(0.001f, 0.066f)
                };
                m.Lathe(Vector3.zero, Vector3.up, abm, TintGlass(0.22f, 0.5f, 0.48f, 0.18f), 20);
                m.Torus(new Vector3(0f, 0.066f, 0f), Vector3.up, 0.034f, 0.003f, Glass, 20);
                Glints(m, abm, 0.01f, 0.048f, 2f);
                GearMat slimeLight = new GearMat(new Color(0.5f, 0.88f, 0.68f), 0.1f, 0.95f, 0.35f);
                GearMat slimeDk = new GearMat(new Color(0.32f, 0.66f, 0.5f), 0.1f, 0.95f, 0.25f);
                // The mucus dome sits on the rim at 0.064. The 0 to half-π pair matches the
                // upper-shell form used for the hag eye.
                m.Ellipsoid(new Vector3(0f, 0.064f, 0f), Vector3.right * 0.033f, Vector3.up * 0.028f,
                    Vector3.forward * 0.033f, slimeLight, 18, 0f, Mathf.PI * 0.5f);
                m.Ellipsoid(new Vector3(0.008f, 0.08f, -0.006f), Vector3.right * 0.012f,
                    Vector3.up * 0.009f, Vector3.forward * 0.011f, slimeLight, 10);
                // These are parallel arrays: strand i uses angle strandA[i] and ends at height
                // strandEnd[i]. The loop runs on strandA.Length, so strandEnd must never be
                // shorter.
                float[] strandA = { 0.3f, 1.4f, 2.4f, 3.6f, 4.9f };
                float[] strandEnd = { RingY, 0.044f, 0.004f, 0.036f, RingR };
                for (int i = 0; i < strandA.Length; i++)       // mucus strands running down the jar
                {
                    float sa = strandA[i];
                    // The first two points start above and at the rim, so each strand spills over
                    // the lip.
                    List<Vector3> drip = new List<Vector3> { guj(RingY, 0.074f, sa), guj(0.037f, 0.071f, sa) };
                    for (int k = 0; k <= 4; k++)
                    {
                        // Five points run from 0.064 down to the strand's end height. Each is set
                        // 0.0035 outside the jar's profile radius at that height.
                        float yy = Mathf.Lerp(0.064f, strandEnd[i], k / 4f);
                        drip.Add(guj(ProfR(abm, yy) + 0.0035f, yy, sa));
                    }
                    m.Path(drip, u => Mathf.Lerp(0.0055f, 0.0038f, u), (i % 2 == 0) ? slimeLight : slimeDk, 7);
                    // The drop sits 0.002 below the strand's end and 0.0038 out, slightly beyond
                    // the strand, so it reads as a bead.
                    m.Ball(guj(ProfR(abm, strandEnd[i]) + 0.0038f, strandEnd[i] - 0.002f, sa), 0.0055f, (i % 2 == 0) ? slimeLight : slimeDk, 8);  // the droplet head
                }
                float pool = 2.4f;                             // a puddle beside the jar
                // The puddle centre is 0.056 out at angle 2.4, beyond the jar's widest radius of
                // 0.044. Its first axis is radial and its third is tangential, 0.016 long.
                m.Ellipsoid(new Vector3(Mathf.Cos(pool) * 0.056f, 0.0015f, Mathf.Sin(pool) * 0.056f),
                    new Vector3(Mathf.Cos(pool), 0f, Mathf.Sin(pool)) * RingR, Vector3.up * 0.003f,
                    new Vector3(-Mathf.Sin(pool), 0f, Mathf.Cos(pool)) * 0.016f, slimeLight, 12);
                for (int i = 0; i < 4; i++)                    // thin threads strung over the rim
                {
                    float ta = 0.9f + i * WandHeadScale;
                    // The width grows toward both ends: 0.0015 at u = 0 or 1 and 0.0011 at the
                    // middle, so each thread thins as it sags.
                    m.Path(new[] { guk(StrapThickF78, 0.083f, ta), guk(0.024f, 0.09f, ta), guk(0.033f, 0.08f, ta), guk(0.035f, 0.069f, ta) },
                        u => 0.0011f + 0.0008f * Mathf.Abs(u - 0.5f), slimeLight, 4);
                }
                return true;

            case "MimicAdhesive":
                // a mimic chest oozing glue: an iron-banded wooden chest with its lid tipped open
                GearMat mimwood = GearMat.Wood(new Color(0.5f, 0.31f, 0.15f));
                GearMat mimwoodDk = GearMat.Wood(new Color(0.34f, 0.2f, 0.1f));
                GearMat mimmetal = GearMat.Metal_(new Color(0.3f, 0.3f, 0.32f), 0.45f);

                // The body is centred at half its 0.044 height, so it spans y 0 to 0.044 and z
                // ±0.025. The seam box is 0.0006 deep and sits just in front of the front face.
                m.Box(new Vector3(0f, 0.022f, 0f), new Vector3(0.072f, 0.044f, 0.05f), mimwood);   // body
                m.Box(new Vector3(0f, 0.022f, 0.0252f), new Vector3(0.07f, 0.0015f, 0.0006f), mimwoodDk); // lid seam
                // iron bands around the body
                foreach (float bx in new[] { -0.024f, 0.024f })
                    m.Box(new Vector3(bx, 0.022f, 0f), new Vector3(0.007f, 0.0455f, 0.052f), mimmetal);
                m.Box(new Vector3(0f, 0.002f, 0f), new Vector3(0.074f, 0.004f, 0.052f), mimmetal);  // base plate
                GearMat mimgoo = Matte(0.92f, 0.88f, 0.72f, 0.4f);

                // the lid, hinged at the back and tipped open
                m.Push(new Vector3(0f, 0.044f, -0.025f), Quaternion.Euler(-24f, 0f, 0f));
                // Offset 0.025 forward from the pivot, so the 0.052-deep slab runs from the hinge
                // to the front.
                m.Box(new Vector3(0f, 0.003f, 0.025f), new Vector3(0.074f, 0.006f, 0.052f), mimwood);
                List<GearMesh.Ring> lidRings = new List<GearMesh.Ring>();
                // The two loft rings sit at x ±0.037, the lid's sides, so the loft spans the full
                // width.
                foreach (float lx in new[] { -0.037f, 0.037f })
                    lidRings.Add(new GearMesh.Ring(new Vector3(lx, 0.006f, 0.025f),
                        Vector3.forward * 0.026f, Vector3.up * 0.016f, 0f));
                m.Loft(lidRings, mimwood, 14, true, true, 0f, Mathf.PI, false, null);
                // the lid's iron bands
                foreach (float sx in new[] { -0.024f, 0.024f })
                {
                    var mimcap = new List<GearMesh.Ring>();
                    // Each lid band is 0.007 wide at x ±0.024, matching the body bands. Its rings
                    // are a bit larger than the lid's (0.0272 and 0.0172 against 0.026 and 0.016),
                    // so the bands stand out.
                    foreach (float sd in new[] { -0.0035f, 0.0035f })
                        mimcap.Add(new GearMesh.Ring(new Vector3(sx + sd, 0.006f, 0.025f),
                            Vector3.forward * 0.0272f, Vector3.up * 0.0172f, 0f));
                    m.Loft(mimcap, mimmetal, 14, true, true, 0f, Mathf.PI, false, null);
                }
                // glue threads hanging from the lid's front edge
                for (int i = 0; i < 8; i++)
                {
                    // Eight threads from x -0.03 to about 0.030, in steps of 0.0086.
                    float sx = -0.03f + i * 0.0086f;
                    Vector3 smearRoot = new Vector3(sx, 0.001f, 0.048f);
                    // The threads hang to -0.010 or -0.012 below the lid's frame, alternating,
                    // near its front edge.
                    Vector3 smearMid = new Vector3(sx, -0.01f - (i % 2) * 0.002f, 0.049f);
                    m.Tube(smearRoot, smearMid, 0.003f, 0.0003f, mimgoo, 5);
                }
                // The lock plate is 0.002 thick and sits just forward of the lid's front edge at z
                // 0.0515.
                m.Box(new Vector3(0f, 0.002f, 0.0515f), new Vector3(0.05f, 0.05f, 0.002f), GearMat.Metal_(GearMat.Gold, 0.6f));  // lock plate
                m.Pop();

                // glue pooled on the chest's rim and running down its front
                GearMat glue = new GearMat(new Color(0.6f, 0.6f, 0.56f), 0.05f, 0.85f, 0.05f);
                // The main glue pool sits on the body top near 0.047, with a smaller blob beside
                // it.
                m.Ellipsoid(new Vector3(0f, 0.047f, StrapThickF78), Vector3.right * 0.033f, Vector3.up * 0.01f, Vector3.forward * 0.016f, glue, 14);
                m.Ellipsoid(new Vector3(-0.01f, 0.05f, 0.024f), Vector3.right * 0.014f, Vector3.up * 0.008f, Vector3.forward * 0.007f, glue, 10);
                // These are parallel arrays: drip i runs at x glueX[i] and ends at height
                // glueEnd[i]. The loop uses glueX.Length.
                float[] glueX = { -0.026f, -0.012f, 0.006f, RingR };
                float[] glueEnd = { 0.026f, StrapThickF78, RingY, 0.018f };
                for (int i = 0; i < glueX.Length; i++)
                {
                    // Each drip starts on the rim, bends over the front edge at z 0.0272 and runs
                    // down at 0.0275, just in front of the 0.025 face.
                    m.Path(new[] { new Vector3(glueX[i], 0.047f, 0.024f), new Vector3(glueX[i], 0.044f, 0.0272f), new Vector3(glueX[i] + 0.001f, glueEnd[i], 0.0275f) },
                        u => Mathf.Lerp(0.004f, 0.003f, u), glue, 6);
                    m.Ball(new Vector3(glueX[i] + 0.001f, glueEnd[i] - 0.001f, 0.0275f), 0.0042f, glue, 7);
                }
                for (int i = 0; i < 3; i++)                    // strings stretched up towards the lid
                {
                    // Three strings rise from 0.05 to 0.064, toward the open lid.
                    float gx = -0.02f + i * RingR;
                    m.Tube(new Vector3(gx, 0.05f, 0.016f), new Vector3(gx + 0.002f, 0.064f, 0.016f), 0.0014f, 0.0009f, glue, 4);
                }
                // A flat gold disc faces +z just in front of the body, with a radius of 0.0105 and
                // a raised centre.
                m.Lathe(new Vector3(0.014f, StrapThickF78, 0.0285f), Vector3.forward,
                    new[] { new Vector2(0.0105f, 0f), new Vector2(0.0105f, 0.002f), new Vector2(0.001f, 0.0026f) }, GearMat.Metal_(GearMat.Gold, 0.6f), 14);
                return true;

            case "DarkmantleInk":
                // a jar of umbral ink: deep-violet body with luminous streaks, two curling
                // tentacles, a sealed cork and a spilled puddle.
                GearMat dmBody = new GearMat(new Color(0.07f, 0.05f, 0.11f), 0.1f, 0.92f, 0f);
                GearMat dmLum = new GearMat(new Color(0.62f, 0.45f, 0.9f), 0f, 0.95f, 0.5f);
                // The profile tapers to a 0.009 neck at 0.08, then flares to 0.02 at 0.084.
                Vector2[] dmShape =
                {
                    new Vector2(0.001f, 0f), new Vector2(0.038f, 0.002f), new Vector2(0.033f, 0.022f),
                    new Vector2(0.028f, 0.046f), new Vector2(0.02f, 0.062f), new Vector2(0.009f, 0.08f),
                    new Vector2(0.02f, 0.084f)
                };
                m.Lathe(Vector3.zero, Vector3.up, dmShape, dmBody, 18);
                for (int i = 0; i < 2; i++)                    // luminous streaks down the body
                {
                    // 2.2 and 2.2 + π put the two streaks on opposite sides of the body.
                    float a = 2.2f + i * Mathf.PI;
                    List<Vector3> orb = new List<Vector3>();
                    List<Vector3> orbn = new List<Vector3>();
                    for (int k = 0; k <= 6; k++)
                    {
                        float yy = Mathf.Lerp(0.01f, 0.042f, k / 6f);
                        // Each point sits 0.0006 outside the profile radius at its height. The
                        // horizontal radial normal keeps the ribbon lying on the glass.
                        float rr = ProfR(dmShape, yy) + 0.0006f;
                        orb.Add(new Vector3(Mathf.Cos(a) * rr, yy, Mathf.Sin(a) * rr));
                        orbn.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                    }
                    // The width follows a sine bump. At u = 0 it is 0.004·sin(0.15π) ≈ 0.0018, at
                    // the middle 0.004 and at u = 1 about 0.0018 again.
                    Ribbon(m, orb, orbn, u => 0.004f * Mathf.Sin(Mathf.PI * Mathf.Lerp(0.15f, 0.85f, u)), 0.001f, dmLum);
                }
                // two curling tentacles, one on each side
                GearMat label = new GearMat(new Color(0.44f, 0.3f, 0.56f), 0.1f, 0.8f, 0.08f);
                foreach (float side in new[] { -1f, 1f })
                {
                    List<Vector3> cross = new List<Vector3>();
                    for (int k = 0; k <= 14; k++)
                    {
                        float tt = k / 14f;
                        float th = tt * Mathf.PI * 1.6f;
                        // Worked for one side: at tt = 0, x is 0.022 and y is 0.062. Near tt =
                        // 0.31, x peaks at about 0.041. At tt = 1, x is back to about 0.0089 and y
                        // is about 0.024, so each tentacle curls out and back in toward the jar.
                        cross.Add(new Vector3(side * (0.022f + 0.018f * Mathf.Sin(th) + 0.004f * tt), 0.056f - 0.034f * tt + 0.006f * Mathf.Cos(th), 0f));
                    }
                    m.Path(cross, u => Mathf.Lerp(0.0048f, 0.002f, u), label, 7);
                    // Six speckles per tentacle at points 2, 4 and so on up to 12, each pushed
                    // 0.0036 toward +z.
                    for (int k = 2; k < 13; k += 2)            // faint glow speckles along the tentacle
                        m.Ball(cross[k] + new Vector3(0f, 0f, 0.0036f), 0.0015f, Matte(0.82f, 0.72f, 0.86f, 0.5f), 5);
                }
                // the cork with a violet seal
                m.Tube(new Vector3(0f, 0.078f, 0f), new Vector3(0f, 0.094f, 0f), 0.0085f, 0.0095f, Cork, 10);
                GearMat fringe = Matte(0.52f, 0.2f, 0.68f, 0.6f);
                m.Ellipsoid(new Vector3(0f, 0.094f, 0f), Vector3.right * 0.0125f, Vector3.up * 0.005f,
                    Vector3.forward * 0.0125f, fringe, 10);
                for (int i = 0; i < 2; i++)                    // drips hanging from the seal
                {
                    // Two drips at 0.8 and 3.4 rad end at 0.084 and 0.081.
                    float a = 0.8f + i * 2.6f;
                    m.Path(new[] { new Vector3(Mathf.Cos(a) * 0.011f, 0.093f, Mathf.Sin(a) * 0.011f),
                        new Vector3(Mathf.Cos(a) * 0.0105f, 0.084f - i * 0.003f, Mathf.Sin(a) * 0.0105f) },
                        u => 0.0024f, fringe, 5);
                }
                // a spilled ink puddle
                m.Ellipsoid(new Vector3(0.022f, 0.0012f, 0.016f), new Vector3(0.018f, 0f, 0.014f),
                    Vector3.up * 0.0024f, new Vector3(-0.008f, 0f, 0.014f),
                    new GearMat(new Color(0.1f, 0.06f, 0.16f), 0.1f, 0.95f, 0.1f), 12);
                // The twine ring round the neck has a radius of 0.0102. The path starts on that
                // ring at z 0.0102 and hangs down toward the small gold disc below it.
                m.Torus(new Vector3(0f, 0.072f, 0f), Vector3.up, 0.0102f, 0.0013f, Twine, 14, 4);
                m.Path(new[] { new Vector3(0f, 0.072f, 0.0102f), new Vector3(0f, 0.064f, 0.016f), new Vector3(0f, 0.054f, 0.026f) }, u => 0.0012f, Twine, 4);
                // A local function, so it is visible throughout PotionPartsRedo. CouatlFeather's
                // case calls it even though it is declared in this case. Every band it makes
                // shares the same three trailing values and differs only in colour.
                GearMat Ir(float r, float g, float b) => new GearMat(new Color(r, g, b), 0.35f, 0.8f, 0.14f);
                m.Lathe(new Vector3(0f, 0.046f, 0.0305f), new Vector3(0f, 0.25f, 1f).normalized,
                    new[] { new Vector2(0.0075f, 0f), new Vector2(0.0075f, 0.0018f), new Vector2(0.001f, 0.0022f) }, GearMat.Metal_(GearMat.Gold, 0.6f), 12);
                return true;

            case "RocFeather":
                // a large banded brown feather with a golden tip
                GearMat roc = new GearMat(new Color(0.46f, 0.3f, 0.15f), 0f, 0.1f, 0f);
                GearMat vein = new GearMat(new Color(0.22f, 0.13f, 0.07f), 0f, 0.1f, 0f);
                GearMat rocGold = new GearMat(new Color(0.88f, 0.66f, 0.24f), 0.1f, 0.3f, 0.06f);
                // The bands are (start, end, material) fractions. Each end equals the next start,
                // so together they cover 0.10 to 1.00 with no gaps or overlaps.
                BandFeather(m, 0.44f, 0.068f, new[]
                {
                    (0.10f, 0.26f, roc), (0.26f, 0.31f, vein), (0.31f, 0.45f, roc),
                    (0.45f, 0.50f, vein), (0.50f, 0.63f, roc), (0.63f, 0.68f, vein),
                    (0.68f, 0.80f, roc), (0.80f, 1.00f, rocGold)
                }, vein, new GearMat(new Color(0.86f, 0.76f, 0.56f), 0f, 0.3f, 0f), 30);
                GearMat rocQuill = new GearMat(new Color(0.78f, 0.68f, 0.52f), 0f, 0.05f, 0f); // cream
                float rocX = -0.176f;
                // 0.0646 × tan 20° ≈ 0.0235, so rocCup ≈ 0.0305. 0.0646 is 0.95 × the 0.068 width
                // passed to BandFeather, and 0.0361 for the couatl is 0.95 × 0.038, so these
                // constants track the width.
                float rocCup = 0.007f + 0.0646f * Mathf.Tan(20f * Mathf.Deg2Rad);
                for (int k = 0; k < 9; k++)                // downy barbs at the base of the quill
                {
                    // Nine barbs step back 0.004 each, from x -0.176 to -0.208.
                    float rkx = rocX - 0.004f * k;
                    // The barbs alternate sides and widen as they go. rz runs 0.004, -0.006, 0.008
                    // and so on, and the tip spreads to 2.2 × rz.
                    float rz = (k % 2 == 0 ? 1f : -1f) * (0.004f + 0.002f * k);
                    m.Tube(new Vector3(rkx, rocCup, 0f), new Vector3(rkx - 0.008f, rocCup + 0.004f, rz * 2.2f), 0.0026f, 0.0006f, rocQuill, 4);
                }
                return true;
            case "CouatlFeather":
                GearMat covert = new GearMat(new Color(0.1f, 0.2f, 0.18f), 0f, 0.4f, 0f);
                GearMat goldC = new GearMat(GearMat.Gold, 0.6f, 0.6f, 0.1f);
                // Six Ir bands, contiguous from 0.10 to 1.00. The tip band's colour is reused for
                // the eyespot's outer ring.
                BandFeather(m, 0.32f, 0.038f, new[]
                {
                    (0.10f, 0.28f, Ir(0.18f, 0.66f, 0.30f)), (0.28f, 0.44f, Ir(0.10f, 0.60f, 0.62f)),
                    (0.44f, 0.60f, Ir(0.16f, 0.34f, 0.86f)), (0.60f, 0.74f, Ir(0.52f, 0.24f, 0.78f)),
                    (0.74f, 0.86f, Ir(0.90f, 0.32f, 0.16f)), (0.86f, 1.00f, Ir(0.96f, 0.80f, 0.24f))
                }, covert, goldC, 22);
                // an eyespot near the tip: gold, blue and a dark centre
                float cbW = 0.32f;
                // cux = -0.16 and cuTipX = -0.16 + 0.256 = 0.096, 80% of the way along the 0.32
                // width.
                float cux = -0.5f * cbW;
                // 0.0361 × tan 20° ≈ 0.0131, so cuCupY ≈ 0.0201.
                float cuCupY = 0.007f + 0.0361f * Mathf.Tan(20f * Mathf.Deg2Rad);
                float cuTipX = cux + cbW * 0.8f;
                // The three layers rise 0.0034, 0.0044 and 0.0052 above cuCupY and shrink each
                // time. Each sits over the last, giving gold, then blue, then a dark centre.
                m.Ellipsoid(new Vector3(cuTipX, cuCupY + 0.0034f, 0f), Vector3.right * 0.013f, Vector3.up * 0.0016f, Vector3.forward * 0.007f, Ir(0.96f, 0.80f, 0.24f), 12);
                m.Ellipsoid(new Vector3(cuTipX, cuCupY + 0.0044f, 0f), Vector3.right * 0.008f, Vector3.up * 0.0016f, Vector3.forward * 0.0075f, Ir(0.10f, 0.30f, 0.80f), 10);
                m.Ellipsoid(new Vector3(cuTipX, cuCupY + 0.0052f, 0f), Vector3.right * 0.0035f, Vector3.up * 0.0016f, Vector3.forward * 0.0033f, new GearMat(new Color(0.04f, 0.06f, 0.18f), 0f, 0.6f, 0f), 8);
                return true;

            case "BlinkDogFur":
            case "DireWolfPelt":
            case "WinterWolfPelt":
            case "WorgHide":
                // DireWolfPelt scales by 1.26, WinterWolfPelt by 1.08 and WorgHide by 1.16. Every
                // other id reaching here takes the final 0.76, which among these four labels is
                // only BlinkDogFur.
                float pScale = id == "DireWolfPelt" ? 1.26f : (id == "WinterWolfPelt" ? 1.08f : (id == "WorgHide" ? 1.16f : 0.76f));
                // PotionKit and all the extras below are drawn inside this scaled frame until the
                // Pop after the inner switch.
                m.Push(Vector3.zero, Quaternion.identity, Vector3.one * pScale);
                PotionKit(m, id);
                switch (id)
                {
                    case "WinterWolfPelt":
                        GearMat frost = GearMat.Gem(new Color(0.72f, 0.92f, 1f), 0.5f);
                        GearMat feather = new GearMat(new Color(0.86f, 0.96f, 1f), 0.1f, 0.9f, 0.3f);
                        for (int i = 0; i < 8; i++)
                        {
                            // i × 2.399 rad (about 137.5°) moves each root far round from the
                            // previous one, so the eight clusters spread out without lining up.
                            float a = i * 2.399f + 0.5f;
                            // (i × 7) % 5 cycles through 0, 2, 4, 1 and 3, so rr takes the values
                            // 0.45, 0.625, 0.8, 0.5375 and 0.7125.
                            float rr = 0.45f + 0.35f * ((i * 7) % 5) / 4f;
                            // Roots lie inside an ellipse with semi-axes of 0.1 in x and 0.055 in
                            // z at height 0.014.
                            Vector3 root = new Vector3(Mathf.Cos(a) * 0.1f * rr, 0.014f, Mathf.Sin(a) * 0.055f * rr);
                            for (int ch = 0; ch < 3; ch++)
                            {
                                // Three spikes per cluster, a third of a turn apart and rotated by
                                // i. Their heights are 0.013, 0.011 and 0.009.
                                float ca = ch * 2.094f + i;
                                m.Tube(root, root + new Vector3(Mathf.Cos(ca) * 0.005f, 0.013f - ch * 0.002f, Mathf.Sin(ca) * 0.005f), 0.0028f, 0.0003f, frost, 5);
                            }
                        }
                        for (int i = 0; i < 28; i++)
                        {
                            float t = i / 28f * Mathf.PI * 2f;
                            // sc is the radius of the ellipse with semi-axes 0.1 and 0.065 at
                            // angle t, scaled by 0.95. For example, at t = 0 sc is 0.095, and at t
                            // = half-π sc is about 0.0618.
                            float qx = Mathf.Cos(t) / 0.1f, qz = Mathf.Sin(t) / 0.065f;
                            float sc = 1f / Mathf.Sqrt(qx * qx + qz * qz) * 0.95f;
                            m.Ellipsoid(new Vector3(Mathf.Cos(t) * sc, 0.0115f, Mathf.Sin(t) * sc), Vector3.right * 0.0055f, Vector3.up * 0.0022f, Vector3.forward * 0.0055f, feather, 6);
                        }
                        break;

                    case "WorgHide":
                        GearMat quillW = Matte(0.05f, 0.03f, 0.04f, 0.15f);
                        GearMat shaftW = Matte(0.16f, 0.13f, 0.1f, 0.15f);
                        for (int i = 0; i < 24; i++)
                        {
                            // Twenty-four quills from x -0.11 to about 0.086, in steps of 0.0085.
                            float t = -0.11f + i * 0.0085f;
                            float off2 = i % 2 == 0 ? 0.005f : -0.005f;
                            // The quills alternate ±0.005 in z and lean out to 1.8 times that.
                            // Their heights cycle through 0.026, 0.030 and 0.034, and every fourth
                            // quill uses shaftW.
                            m.Tube(new Vector3(t, 0.011f, off2), new Vector3(t - 0.004f, 0.026f + (i % 3) * 0.004f, off2 * 1.8f), 0.0032f, 0.0005f, (i % 4 == 0) ? shaftW : quillW, 4);
                        }
                        // Two thin, flat pink strips placed near the +z edge.
                        m.Box(new Vector3(0.014f, 0.0128f, 0.035f), new Vector3(0.032f, 0.0016f, 0.004f), Matte(0.62f, 0.4f, 0.36f, 0.3f));
                        m.Box(new Vector3(0.022f, 0.0128f, 0.042f), new Vector3(0.024f, 0.0016f, 0.003f), Matte(0.62f, 0.4f, 0.36f, 0.3f));
                        break;

                    case "BlinkDogFur":
                        GearMat aura = new GearMat(new Color(0.32f, 0.6f, 1f), 0.3f, 0.9f, 0.7f);
                        for (int i = 0; i < 11; i++)
                        {
                            float a = i * 2.399f;
                            // (i × 5) % 7 cycles over 0 to 6, so rr ranges from 0.25 to 0.85.
                            float rr = 0.25f + 0.6f * ((i * 5) % 7) / 6f;
                            Vector3 root = new Vector3(Mathf.Cos(a) * 0.1f * rr, 0.0148f, Mathf.Sin(a) * 0.055f * rr);
                            // The aura size cycles through 0.008, 0.011 and 0.014 with i % 3. The
                            // z extent is 80% of x.
                            float sz = 0.008f + 0.003f * (i % 3);
                            m.Ellipsoid(root, Vector3.right * sz, Vector3.up * 0.0028f, Vector3.forward * sz * 0.8f, aura, 10);
                        }
                        break;

                    case "DireWolfPelt":
                        GearMat claw = Matte(0.86f, 0.8f, 0.66f, 0.4f);
                        // Four paws at ±0.95 and ±2.25 rad, two toward +x and two toward -x.
                        foreach (float pa in new[] { 0.95f, -0.95f, 2.25f, -2.25f })   // claws at the four paws
                        {
                            Vector3 outDir = new Vector3(Mathf.Cos(pa), 0f, Mathf.Sin(pa));
                            // across is outDir turned a quarter turn in the horizontal plane. It
                            // spreads the three claws 0.0075 apart.
                            Vector3 across = new Vector3(-outDir.z, 0f, outDir.x);
                            for (int c = -1; c <= 1; c++)
                            {
                                // Each claw root is 0.122 out from the centre, at height 0.009.
                                Vector3 root = outDir * 0.122f + across * (c * 0.0075f) + Vector3.up * 0.009f;
                                // Each claw reaches 0.017 out, rising 0.002 then dropping to 0.004
                                // below the root so it hooks down, and tapers from 0.0028 to
                                // 0.0005.
                                m.Path(new[] { root, root + outDir * 0.01f + Vector3.up * 0.002f, root + outDir * 0.017f - Vector3.up * 0.004f },
                                    u => Mathf.Lerp(0.0028f, 0.0005f, u), claw, 5);
                            }
                        }
                        break;
                }
                // Pairs with the scaled Push above. It runs for all four pelt ids after their
                // extras.
                m.Pop();
                return true;
        }
        // Reached when IsPartsRedo accepts an id that none of the cases handle.
        return false;
    }
}
