/*
 * Builds procedural meshes into a GearMesh for three kinds of potion ingredient: fur or wing
 * hides, overlapping scale sheets and lobed gland sacs, plus a mirrored beak pair. PotionPartsFix7
 * and PotionPartsFix8 map an item id to a filled spec and seed, hand it to the matching builder
 * and return false for unknown ids without touching the mesh. The builders combine GearMesh
 * primitives (Plate, Path, Tube, Ellipsoid, Ball), and every Push of a local transform is matched
 * by a Pop before the next part is placed. Fixed per-item seeds passed through Hs make the random
 * jitter the same on every build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        // 5. Hide plates.
        private static void HideSheet(GearMesh m, HideSpec h, int seed)
        {
            h.Fold = false;
            // The wing skin's third GearMat argument is .4 rather than WandGripTop, and the dark
            // material is the skin colour moved 35% toward white.
            GearMat skin = new GearMat(h.Skin, 0f, h.Wing ? .4f : WandGripTop), dark = new GearMat(Color.Lerp(h.Skin, Color.white, .35f), 0f, .15f);
            GearMat fur = new GearMat(h.Fur, 0f, .06f), fur2 = new GearMat(h.Fur2, 0f, .06f);
            // n = 84 is shared by both outlines and the fur-row loop, so each outline sample gets
            // one fur lock; the plate's up axis is +X and its forward axis is +Z.
            int n = 84; Vector3 up = Vector3.right, fwd = Vector3.forward;
            // underside plate
            m.Plate(HideOutline(h, 1f, n), new Vector3(0, h.Thick * .5f, 0), up, fwd, h.Thick, skin);
            // Wing hides get webbing and bone struts and no fur or head; every other hide takes
            // the fur branch.
            if (h.Wing)
            {  // webbed leathery wing fans
                GearMat web = new GearMat(Color.Lerp(h.Skin, Color.black, .45f), 0f, .35f);
                // Eleven strands, k = -5..5; for k ≠ 0 the angle is k*.4 rad, so the outer strands
                // sit at ±2 rad.
                for (int k = -5; k <= 5; k++)
                {
                    // The k == 0 strand is turned to π, pointing along -X.
                    float a = k * .4f + (k == 0 ? 0f : 0f); if (k == 0) a = 3.14159f;
                    var pts = new List<Vector3>();
                    // Ends stop at 93% of the outline radius at that angle, so strands stay inside
                    // the edge.
                    float rr = HideR(h, a) * .93f;
                    // Side strands start on an inner ring of radius .5A; the k == 0 strand starts
                    // at x = .9A, so with a = π it runs across the whole sheet to -rr.
                    Vector3 s = new Vector3(h.A * .5f * Mathf.Cos(a) * (k == 0 ? 0f : 1f) + (k == 0 ? h.A * .9f : 0f), h.Thick + .0012f, 0f);
                    Vector3 e = new Vector3(rr * Mathf.Cos(a), h.Thick + .0012f, rr * Mathf.Sin(a));
                    for (int q = 0; q <= 8; q++) pts.Add(Vector3.Lerp(s, e, q / 8f));
                    // Each strand tapers from .0026 at its root to .0008 at its tip.
                    m.Path(pts, t => Mathf.Lerp(.0026f, .0008f, t), web, 6);
                }
                GearMat bone = new GearMat(Color.Lerp(h.Skin, Color.white, .2f), 0f, .4f);
                // Two struts mirrored across z = 0 by sg, rising .006 from the sheet surface
                // toward the edge.
                foreach (float sg in new[] { -1f, 1f }) m.Tube(new Vector3(h.A * .95f, h.Thick, sg * .014f), new Vector3(h.A * 1f + StrapThickF78, h.Thick + .006f, sg * RingR), .0042f, .0007f, bone, 8);
            }
            else
            {
                // Centred at 1.9·Thick with thickness 1.8·Thick, this fur layer covers Thick to
                // 2.8·Thick, the same height used for yy below; for BugbearPelt (Thick .0042) that
                // top is about .0118.
                m.Plate(HideOutline(h, .9f, n), new Vector3(0, h.Thick + h.Thick * .9f, 0), up, fwd, h.Thick * 1.8f, fur, false);
                // fur rows over the annulus
                float yy = h.Thick * 2.8f;
                for (int i = 0; i < n; i++)
                {
                    // Angle steps are 2π/84, about .075 rad, matching the outline sampling.
                    float a = i * Mathf.PI * 2f / n; float rr = HideR(h, a);
                    // Locks sit at 93% of the radius, at .6·yy, and point outward with a slight
                    // .05 upward tilt.
                    Vector3 c = new Vector3(rr * .93f * Mathf.Cos(a), yy * .6f, rr * .93f * Mathf.Sin(a)), nn = new Vector3(Mathf.Cos(a), .05f, Mathf.Sin(a));
                    // seed + i*11 gives each lock its own random stream.
                    FurLock(m, c, nn, h.FurLen, .0011f, fur, fur2, 2, .004f, seed + i * 11, .7f, .15f);
                }
                // body fur: scattered tufts over the plate
                for (int k = 0; k < h.FurN; k++)
                {
                    // Each tuft draws three Hs values at k*3, k*3+1 and k*3+2; the radius is
                    // capped at .82 of the outline radius at that angle, so tufts stay on the
                    // plate.
                    float th = Hs(seed + k * 3) * 6.2832f, rad = Mathf.Sqrt(Hs(seed + k * 3 + 1)) * .82f * HideR(h, th);
                    Vector3 c = new Vector3(rad * Mathf.Cos(th), yy * .9f, rad * Mathf.Sin(th));
                    // Tufts lean toward -X; the same third Hs value drives both the X jitter
                    // (±.25) and the Z jitter (±.3).
                    Vector3 tip = new Vector3(-.55f + (Hs(seed + k * 3 + 2) - .5f) * .5f, .35f, (Hs(seed + k * 3 + 2) - .5f) * .6f);
                    // Hides with EarSize ≥ 1.2 give every second tuft fur2, so DireWolfPelt at 1.4
                    // is half dark; smaller ears give every third tuft fur2, so BugbearPelt at 1.0
                    // is about a third dark.
                    FurStrand(m, c, tip.normalized, Vector3.Cross(tip, Vector3.up).normalized, h.FurLen * .8f, .0012f, (h.EarSize >= 1.2f) ? ((k % 2) == 0 ? fur2 : fur) : ((k % 3) == 0 ? fur2 : fur), .4f, .1f, k * 1.3f, tip * .2f);
                }
                if (h.Fold)
                {  // chest-fold dart: skin wedge split along the front centreline
                    float cf = FoldC, ww = FoldW;
                    List<Vector2> wedL = new List<Vector2>(), wedR = new List<Vector2>();
                    float r0 = HideR(h, cf - ww), r1 = HideR(h, cf + ww);
                    Vector2 e0 = new Vector2(r0 * Mathf.Cos(cf - ww), r0 * Mathf.Sin(cf - ww)), e1 = new Vector2(r1 * Mathf.Cos(cf + ww), r1 * Mathf.Sin(cf + ww));
                    Vector2 line = (e1 - e0).normalized;
                    wedL.Add(new Vector2(e0.x, -e0.y));
                    for (int q = 0; q <= 12; q++)
                    {
                        float t = cf - ww + 2f * ww * q / 12f, rr = HideR(h, t);
                        Vector2 p = new Vector2(rr * Mathf.Cos(t), rr * Mathf.Sin(t)) - e0, proj = line * Vector2.Dot(p, line);
                        Vector2 r = e0 + proj - (p - proj);
                        wedL.Add(new Vector2(r.x, -r.y));
                    }
                    wedL.Add(new Vector2(e1.x, -e1.y));
                    m.Plate(wedL, new Vector3(0, yy - .0012f, 0), up, fwd, .003f, dark);
                }
                // DireWolfPelt (1.4) and WorgHide (1.2) reach this branch, and the return skips
                // the simple head; BugbearPelt and WerebearHide fall through to the block below.
                if (h.Head && h.EarSize >= 1.2f)
                {  // large-eared hides get the wolf head
                    HideWolfHead(m, h, yy, fur, fur2);
                    return;
                }
                if (h.Head)
                {
                    // The head sits at the outline's +X edge (98% of the radius at angle 0), .006
                    // above the fur top.
                    Vector3 hc = new Vector3(HideR(h, 0f) * .98f, yy + .006f, 0);
                    GearMat f = fur;
                    m.Ellipsoid(hc, new Vector3(h.B * .42f, 0, 0), new Vector3(0, h.B * .2f, 0), new Vector3(0, 0, h.B * .34f), f, 12, -1.5707964f, 1.5707964f, 0, 0, 6.2831855f, false);
                    // The muzzle is offset .4B forward and .04B down from the head centre, in skin
                    // material; the nose ball sits further out at .6B.
                    m.Ellipsoid(hc + new Vector3(h.B * .4f, -h.B * .04f, 0), new Vector3(h.B * .22f, 0, 0), new Vector3(0, h.B * .12f, 0), new Vector3(0, 0, h.B * .15f), skin, 10, -1.5707964f, 1.5707964f, 0, 0, 6.2831855f, false);
                    m.Ball(hc + new Vector3(h.B * .6f, 0, 0), h.B * .045f, new GearMat(new Color(.05f, .04f, .04f), 0f, .5f), 8);
                    // The two ears are mirrored in Z and scaled by EarSize along their Y and Z
                    // axes, so WerebearHide's .7 gives smaller ears than BugbearPelt's 1.0.
                    foreach (float sg in new[] { -1f, 1f })
                        m.Ellipsoid(hc + new Vector3(-h.B * .15f, h.B * .2f, sg * h.B * .27f), new Vector3(0, h.B * .12f * h.EarSize, 0), new Vector3(h.B * .07f, 0, 0), new Vector3(0, 0, h.B * .1f * h.EarSize), fur2, 8, -1.5707964f, 1.5707964f, 0, 0, 6.2831855f, false);
                }
            }
        }

        static bool PotionPartsFix7(GearMesh m, string id)
        {
            // Four lobe tuples, written as mirrored ± angle pairs; only BugbearPelt reuses them,
            // and the other hides list their own.
            var lob = new[] { (0.8f, .6f, .3f), (-.8f, .6f, .3f), (2.35f, .6f, .3f), (-2.35f, .6f, .3f) };
            switch (id)
            {
                // Each hide has a fixed seed (101, 202, 303, 404, 505), so its fur and tuft layout
                // repeats on every build.
                case "BugbearPelt": HideSheet(m, new HideSpec { A = .085f, B = .058f, FurLen = .016f, Thick = .0042f, FurN = 150, Fur = Cc(.46f, .31f, .17f), Fur2 = Cc(.30f, .20f, .10f), Skin = Cc(.60f, .48f, .38f), Head = true, Fold = true, EarSize = 1f, Rough = .05f, Lobes = new[] { lob[0], lob[1], lob[2], lob[3], (0, .32f, .3f), (3.14f, WandGripTop, .2f) } }, 101); break;
                case "DireWolfPelt": HideSheet(m, new HideSpec { A = .095f, B = .044f, FurLen = .014f, Thick = .0038f, FurN = 190, Fur = Cc(.34f, .385f, .46f), Fur2 = Cc(.15f, .165f, .20f), Skin = Cc(.38f, .40f, .43f), Head = true, Fold = true, EarSize = 1.4f, Rough = .04f, Lobes = new[] { (.8f, .9f, .24f), (-.8f, .9f, .24f), (2.35f, 1.0f, .24f), (-2.35f, 1.0f, .24f), (0f, .38f, .26f), (3.14f, .55f, .20f) } }, 202); break;
                case "WerebearHide": HideSheet(m, new HideSpec { A = .088f, B = .068f, FurLen = .018f, Thick = .0048f, FurN = 170, Fur = Cc(.32f, .210f, .13f), Fur2 = Cc(.20f, .13f, .08f), Skin = Cc(.50f, .38f, .30f), Head = true, Fold = true, EarSize = .7f, Rough = .05f, Lobes = new[] { (.85f, .4f, .38f), (-.85f, .4f, .38f), (2.30f, .4f, .38f), (-2.30f, .4f, .38f), (0f, .25f, .34f), (3.14f, .06f, .2f) } }, 303); break;
                case "WorgHide": HideSheet(m, new HideSpec { A = .088f, B = .044f, FurLen = .013f, Thick = .0040f, FurN = 130, Fur = Cc(.13f, .13f, .15f), Fur2 = Cc(.055f, .055f, .065f), Skin = Cc(.26f, .25f, .25f), Head = true, Fold = true, EarSize = 1.2f, Rough = .09f, Lobes = new[] { (.8f, .85f, .25f), (-.8f, .85f, .25f), (2.4f, .9f, .25f), (-2.4f, .9f, .25f), (0f, .34f, .26f), (3.14f, .4f, .22f) } }, 404); break;
                // CloakerHide sets Wing, so it takes the webbed branch; the fur fields it leaves
                // unset are not read on that path.
                case "CloakerHide": HideSheet(m, new HideSpec { A = .05f, B = .085f, Thick = .0028f, Skin = Cc(.20f, .17f, .28f), Wing = true, Rough = RingY, Lobes = new[] { (1.25f, .45f, .40f), (-1.25f, .45f, .40f), (2f, .4f, .35f), (-2f, .4f, .35f), (TalismanS_Show, .25f, .25f), (-TalismanS_Show, .25f, .25f), (3.14f, .6f, .1f) } }, 505); break;
                default: return false;
            }
            return true;
        }

        // 8. Scale sheets. Every plate's top face IS the overlap step.
        static List<Vector2> ScaleOutline(int shape, float L, float W, float shrink = 1f)
        {
            // Fourteen intervals give 15 samples per edge and a 30-point closed outline.
            const int n = 14;
            var outTop = new List<Vector2>(); var outBot = new List<Vector2>();
            for (int i = 0; i <= n; i++)
            {
                // t runs from the hinge at 0 to the tip at 1, along a length L.
                float t = (float)i / n, w;
                float down = 0f;
                switch (shape)
                {
                    // The leaf half-width peaks near t ≈ .54 at about 1.0·W, since 3.6·.54·.46^.85
                    // ≈ 1.005; the t < .04 factor halves the width at the hinge.
                    case 0: w = W * 3.6f * t * Mathf.Pow(1 - t, .85f) * (t < .04f ? .5f : 1f); break;           // leaf
                    // The lozenge rises from .25W to full width at t ≈ .285, stays flat until t =
                    // .45, then narrows toward the tip.
                    case 1: w = W * Mathf.Min(1f, .25f + t / .38f) * Mathf.Min(1f, (1 - t) / .55f); break;       // lozenge
                    // A semicircular profile across t; the hinge sample is forced to .12W so that
                    // end is not a point.
                    case 2: float u = (t - .5f) / .5f; w = W * Mathf.Sqrt(Mathf.Max(0f, 1 - u * u)); if (i == 0) w = W * .12f; break; // round
                    case 3: w = W * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, .75f)), .8f); break;          // asymmetric, rounder mass in
                    // The fork shifts both edges by 1.1W·t⁴, which reaches 1.1W at the tip and
                    // bends the end sideways.
                    case 4: w = W * 3.2f * t * Mathf.Pow(1 - t, .75f); down = W * 1.1f * Mathf.Pow(t, 4f); break; // fork
                    default: w = W * Mathf.Min(1f, .5f + t * 1.4f) * Mathf.Min(1f, (1 - t) / .30f); break;     // leading-edge long
                }
                // The floor of .0006 keeps the end samples from collapsing to zero width.
                w = Mathf.Max(w, .0006f);
                // shrink scales both the length and the width, so the .72 backing plate is a
                // smaller copy of the same shape.
                outTop.Add(new Vector2(t * L * shrink, (w + down) * shrink));
                outBot.Add(new Vector2(t * L * shrink, (-w + down) * shrink));
            }
            // Reversing the bottom edge makes one loop out along the top edge and back along the
            // bottom.
            outBot.Reverse(); outTop.AddRange(outBot);
            return outTop;
        }
        static void ScaleRows(GearMesh m, ScaleSpec s, int seed)
        {
            var col = new GearMat(s.A, 0f, .4f); var col2 = new GearMat(s.B, 0f, .35f); var rib = new GearMat(s.C, 0f, .3f);
            var spike = new GearMat(new Color(.78f, .72f, .56f), 0f, .35f);
            // Rows advance by 58% of the scale length, so consecutive rows overlap by 42%.
            float stepL = s.L * .58f;
            float colW = s.W * (s.Shape == 2 ? 2f : 1.9f);
            for (int r = 0; r < s.Rows; r++)
            {
                // Odd rows have one fewer column, giving a brick layout; with Cols = 2 the rows
                // hold 2, 1 and 2 scales.
                int cols = s.Cols - (r % 2 == 1 ? 1 : 0);
                for (int c = 0; c < cols; c++)
                {
                    // Columns are centred on z = 0; three columns sit at -colW, 0 and +colW, and
                    // an odd row of two sits at ±.5colW, between them.
                    float py = (c - (cols - 1) * .5f) * colW + 0f;
                    float px = -s.L * .1f + r * stepL + .003f * Mathf.Sin(c * 3.1f + r);
                    // The height step per row is the rise of a pitched scale over one row step
                    // plus a small margin; KoboldScale gives .00345 + .02668·tan 9° (.00423) +
                    // .0003 ≈ .00798.
                    float step = s.W * .3f + stepL * Mathf.Tan(s.Pitch * Mathf.Deg2Rad) + .0003f;
                    // Row 0 sits highest and the last row lowest at .0045, so each row lies over
                    // the one after it; KoboldScale's row 0 is at about .0205, with ±.0002 jitter.
                    float cy = .0045f + (s.Rows - 1 - r) * step + .0004f * (Hs(seed + r * 7 + c) - .5f);
                    // The yaw jitter is (Hs - .5)·14 degrees, which is ±7° for Hs values between 0
                    // and 1.
                    float yaw = (Hs(seed + r * 5 + c * 3) - .5f) * 14f;
                    // Everything up to the matching Pop is drawn in this scale's frame, shifted
                    // back by L/2 and tilted by -Pitch about Z.
                    m.Push(Matrix4x4.TRS(new Vector3(px - s.L * .5f, cy, py), Quaternion.Euler(0, yaw, -s.Pitch), Vector3.one));
                    var top = ScaleOutline(s.Shape, s.L, s.W);
                    Vector3 up = Vector3.right, fwd = Vector3.forward;   // local +X out, +Y up
                    m.Plate(top, Vector3.zero, up, fwd, s.W * .28f, col);
                    // reinforcement strip below the overlap
                    m.Plate(ScaleOutline(s.Shape, s.L, s.W, .72f), new Vector3(s.L * .2f, s.W * .1f, 0), up, fwd, s.W * .2f, col2);
                    // raised spine(s)
                    if (s.Shape == 2)  // striped: seven ribs fanning from the hinge
                    {
                        // Seven ribs fan from -.96 to +.96 rad in steps of .32.
                        for (int k = -3; k <= 3; k++)
                        {
                            float a = k * .32f;
                            var pts = new List<Vector3>();
                            for (int i = 0; i <= 5; i++)
                            { float t = i / 5f; pts.Add(new Vector3(s.L * .06f + t * s.L * .82f * Mathf.Cos(a), s.W * .2f, t * s.W * .85f * Mathf.Sin(a))); }
                            m.Path(pts, t => .0007f, rib, 4);
                        }
                    }
                    else
                    {
                        var pts = new List<Vector3>();
                        for (int i = 0; i <= 8; i++)
                        {
                            float t = i / 8f;
                            // Fork scales stop the spine at .72L instead of .92L and lift it in Z
                            // by 1.1W·(x/L)⁴, the same curve the fork outline uses.
                            float farC = s.Shape == 4 ? .6f : .8f;
                            float upUp = s.Shape == 4 ? s.W * 1.1f * Mathf.Pow(.12f + t * farC, 4f) : 0f;
                            pts.Add(new Vector3(s.L * (.12f + t * farC), s.W * (.22f + .1f * (1 - t)), upUp));
                        }
                        // The spine tapers from .1W to .025W.
                        m.Path(pts, t => Mathf.Lerp(s.W * .1f, s.W * .025f, t), rib, 5);
                    }
                    if (s.Spikes)  // TarrasqueScale: small bony lateral spikes on the visible band
                    {
                        foreach (float sg in new[] { -1f, 1f })
                            m.Tube(new Vector3(s.L * .55f, s.W * .3f, sg * s.W * .6f), new Vector3(s.L * .75f, s.W * .9f, sg * s.W * .85f), s.W * .2f, s.W * RingY, spike, 6);
                    }
                    // Restores the transform pushed for this scale before the next one is placed.
                    m.Pop();
                }
            }
        }
        static bool PotionPartsFix8(GearMesh m, string id)
        {
            ScaleSpec s;
            switch (id)
            {
                case "KoboldScale": s = new ScaleSpec { Shape = 0, Rows = 3, Cols = 3, L = .046f, W = .0115f, Pitch = 9, A = Cc(.50f, .19f, .10f), B = Cc(.72f, .32f, .15f), C = Cc(.28f, .09f, .05f) }; break;
                case "LizardfolkScale": s = new ScaleSpec { Shape = 1, Rows = 3, Cols = 3, L = .052f, W = .0165f, Pitch = 9, A = Cc(.17f, .34f, .18f), B = Cc(.40f, .56f, .27f), C = Cc(.09f, .20f, .11f) }; break;
                case "MerfolkScale": s = new ScaleSpec { Shape = 2, Rows = 3, Cols = 3, L = .050f, W = .0250f, Pitch = 7, A = Cc(.38f, .56f, .66f), B = Cc(.78f, .88f, .92f), C = Cc(.26f, .40f, .52f) }; break;
                case "PseudodragonScale": s = new ScaleSpec { Shape = 3, Rows = 3, Cols = 3, L = .040f, W = .0145f, Pitch = 9, A = Cc(.20f, .40f, .50f), B = Cc(.45f, .72f, .72f), C = Cc(.12f, .27f, .37f) }; break;
                case "PitFiendScale": s = new ScaleSpec { Shape = 4, Rows = 3, Cols = 2, L = .064f, W = .0215f, Pitch = 10, A = Cc(.22f, .05f, .04f), B = Cc(.50f, .11f, .06f), C = Cc(.85f, .58f, .16f) }; break;
                case "TarrasqueScale": s = new ScaleSpec { Shape = 5, Rows = 3, Cols = 2, L = .070f, W = .030f, Pitch = 8, Spikes = true, A = Cc(.30f, .26f, .22f), B = Cc(.50f, .44f, .36f), C = Cc(.16f, .13f, .11f) }; break;
                default: return false;
            }
            // Seeds run from 11 to 66 in id order; TarrasqueScale is the only id that falls
            // through to 66.
            ScaleRows(m, s, id == "KoboldScale" ? 11 : id == "LizardfolkScale" ? 22 : id == "MerfolkScale" ? 33 : id == "PseudodragonScale" ? 44 : id == "PitFiendScale" ? 55 : 66);
            return true;
        }

        // 9. Poison glands: smooth organic sacs.
        static void GlandSac(GearMesh m, SacSpec s)
        {
            var skin = new GearMat(s.Skin, 0f, s.Smooth, s.Glow * .5f); var skin2 = new GearMat(s.Skin2, 0f, s.Smooth, s.Glow);
            var vein = new GearMat(s.Vein, 0f, .5f, s.Glow * .6f); var duct = new GearMat(s.Duct, 0f, .4f);
            for (int lob = 0; lob < s.Lobes; lob++)
            {
                // f spreads the lobes from 0 to 1; a single lobe is centred at .5 with scale 1,
                // and extra lobes get a scale of .8 plus up to .12 from Hs.
                float f = s.Lobes == 1 ? .5f : (float)lob / (s.Lobes - 1), sc = s.Lobes == 1 ? 1f : .8f + .12f * Hs(s.Seed + lob * 3);
                // Each extra lobe spans 62% of the length.
                float half = s.L * .5f * (s.Lobes == 1 ? 1f : .62f);
                // Centres run from -(.5L - half) to +(.5L - half), which is ±.19L, so the outer
                // lobes end at ±L/2; three lobes sit at -.19L, 0 and +.19L.
                float cx = s.Lobes == 1 ? 0f : Mathf.Lerp(-1f, 1f, f) * (s.L * .5f - half);
                // Raising the centre by the vertical radius rests each lobe on y = 0; alternate
                // lobes are nudged ±.003 in Z and alternate between the two skins.
                Vector3 hc = new Vector3(cx, s.H * sc, .003f * (lob % 2 == 0 ? 1 : -1));
                m.Ellipsoid(hc, Vector3.right * half, Vector3.up * s.H * sc, Vector3.forward * s.W * .5f * sc, lob % 2 == 0 ? skin : skin2, 18, -1.5707964f, 1.5707964f, 12, 0, 6.2831855f, false);
                // A single lobe uses the spec's vein count, while every extra lobe gets three
                // veins; the lobe index salts the meander.
                SacVeins(m, s, cx, half, s.H * sc, s.W * .5f * sc, s.Lobes == 1 ? s.Veins : 3, vein, lob);
            }
            SacRest(m, s, skin2, duct);
        }

        static void SacVeins(GearMesh m, SacSpec s, float cx, float half, float h, float hw, int veins, GearMat vein, int salt)
        {
            for (int v = 0; v < veins; v++)
            {
                // Veins are spread from -1 to +1 rad around the lobe, measured from its top.
                float off = Mathf.Lerp(-1f, 1f, veins == 1 ? .5f : (float)v / (veins - 1));  // circumferential angle
                var pts = new List<Vector3>();
                for (int i = 0; i <= 12; i++)
                {
                    float u = Mathf.Lerp(-.85f, .85f, i / 12f);
                    // rr is the ellipse's cross-section radius at position u; the floor of .02
                    // keeps the square root at least about .14.
                    float rr = Mathf.Sqrt(Mathf.Max(.02f, 1f - u * u));
                    float wob = .15f * Mathf.Sin(i * .9f + v * 2.1f + s.Seed + salt);  // gentle meander, <=+/-8.6deg
                    float a = off + wob;
                    // The point lies on the ellipsoid surface centred at height h; the .0006 lift
                    // and the 1.01 Z factor keep the vein just outside the skin.
                    pts.Add(new Vector3(cx + u * half, h * (1 + rr * Mathf.Cos(a)) * 1f + .0006f, hw * rr * Mathf.Sin(a) * 1.01f));
                }
                m.Path(pts, t => Mathf.Lerp(.0022f, .0012f, t), vein, 5);
            }
        }

        static void SacRest(GearMesh m, SacSpec s, GearMat skin2, GearMat duct)
        {
            for (int i = 0; i < s.Warts; i++)
            {
                // Warts spread over ±70% of the half-length and ±1.1 rad around the top, each with
                // its own Hs draws.
                float f = Mathf.Lerp(-.7f, .7f, Hs(s.Seed + i * 7)), a = Mathf.Lerp(-1.1f, 1.1f, Hs(s.Seed + i * 13 + 1));
                float rr = Mathf.Sqrt(Mathf.Max(.05f, 1 - f * f));
                float cy = s.H * .9f;
                // The wart radius ranges from .0035 to .0065, depending on Hs.
                m.Ball(new Vector3(f * s.L * .5f, cy * (1 + rr * Mathf.Cos(a)), s.W * .4f * rr * Mathf.Sin(a)), .0035f + .003f * Hs(s.Seed + i), skin2, 8);
            }
            float endX = -s.L * .5f;
            // The duct starts .004 inside the -X end and extends .032 beyond it.
            Vector3 e0 = new Vector3(endX + .004f, s.H * .95f, 0), e1 = new Vector3(endX - .032f, s.H * .90f, .006f);
            m.Tube(e0, e1, .0075f, .0058f, duct, 10, false);
            // The bulb flares from the duct's .0058 radius to .013 over .022 of length.
            if (s.Bulb) m.Tube(e1, e1 + new Vector3(-.022f, 0, .003f), .0058f, .013f, duct, 10, false);
            Vector3 tip = s.Bulb ? e1 + new Vector3(-.022f, 0, .003f) : e1;
            // A short cap, 80% darkened toward black, closes the outer end; it is sized to the
            // bulb (.011) or to the plain duct (.0048).
            m.Tube(tip + new Vector3(.001f, 0, 0), tip + new Vector3(-.0012f, 0, 0), s.Bulb ? .011f : .0048f, s.Bulb ? .011f : .0048f, new GearMat(Color.Lerp(s.Duct, Color.black, .8f), 0f, .2f), 10, true);
        }

        /// <summary>
        /// A positional shorthand for building a SacSpec; bulb defaults to false.
        /// </summary>
        static SacSpec Sac(float L, float W, float H, int lobes, int veins, int warts, float glow, float smooth, Color skin, Color skin2, Color vein, Color duct, int seed, bool bulb = false)
        {
            return new SacSpec { L = L, W = W, H = H, Lobes = lobes, Veins = veins, Warts = warts, Glow = glow, Smooth = smooth, Skin = skin, Skin2 = skin2, Vein = vein, Duct = duct, Seed = seed, Bulb = bulb };
        }


        static void BeakPair(GearMesh m, SpikeSpec up, SpikeSpec lo, float gap)
        {
            // The upper spike is moved to z = gap and mirrored by the -1 Z scale.
            m.Push(new Vector3(0, 0, gap), Quaternion.identity, new Vector3(1, 1, -1));
            KeratinSpike(m, up);
            m.Pop();
            // The lower spike sits at -gap with no mirroring, offset along X by up.L·RingY; each
            // Push is closed by its Pop.
            m.Push(new Vector3(up.L * RingY, 0, -gap));
            KeratinSpike(m, lo);
            m.Pop();
        }
    }
}
