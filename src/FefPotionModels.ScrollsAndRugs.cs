/*
 * Builds procedural item meshes by appending primitives to a caller-supplied GearMesh. IsPotion
 * decides whether an id belongs to this family, and PotionDrops routes a few drop ids to their
 * builders, falling through to PotionDrops2, which returns false when nothing was drawn. Scroll
 * draws a tied scroll tinted by spell school through SchoolColor. The two pelts share HideSheet,
 * which lays a flat sheet whose outline comes from Bump-shaped lobes and returns the surface
 * mapping so that later details sit exactly on it. Fur is built from many HairClump and FurShingle
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Procedural meshes for potion-related items.
    public static partial class FefPotionModels
    {
        public static bool IsPotion(string id)
        {
            // A null id returns false before any StartsWith call runs, because the &&
            // short-circuits. Ids starting with "Potion" or "Oil" match by prefix, while the rest
            // must match exactly or pass one of the Is… checks.
            return id != null && (id.StartsWith("Potion") || id.StartsWith("Oil") ||
                id == "ElixirOfHealth" || id == "Antitoxin" || id == "BasicPoison" || id == "DustOfDisappearance" || id == "PhilterOfLove" || id == "UniversalSolvent" || id == "SovereignGlue" ||
                IsF2(id) || IsKit(id) || IsKitFix(id) || IsF12(id) || IsParts(id) || IsF56(id) || IsRune(id) || IsBooks(id) || IsExtra(id) || id == "GargoyleHeart");
        }

        public static Color SchoolColor(string school)
        {
            // Any school not listed falls to the default red, and so does null, since a C# switch
            // on a null string takes the default branch.
            switch (school)
            {
                case "Abjuration": return new Color(0.20f, 0.40f, 0.90f);
                case "Conjuration": return new Color(0.95f, 0.55f, 0.15f);
                case "Divination": return new Color(0.82f, 0.84f, 0.90f);
                case "Enchantment": return new Color(0.92f, 0.45f, 0.70f);
                case "Illusion": return new Color(0.55f, 0.30f, 0.85f);
                case "Necromancy": return new Color(0.20f, 0.32f, 0.16f);
                case "Transmutation": return new Color(0.30f, 0.70f, 0.30f);
                default: return new Color(0.80f, 0.15f, 0.12f);
            }
        }

        public static GearMesh Scroll(string school)
        {
            var m = new GearMesh();
            Color sc = SchoolColor(school);
            // The seal material takes the school colour unchanged, and the sigil material below is
            // the same hue darkened to 75% per channel.
            var sealMat = new GearMat(sc, 0f, 0.45f, 0f, "weave");
            var sigilMat = new GearMat(new Color(sc.r * 0.75f, sc.g * 0.75f, sc.b * 0.75f), 0f, 0.6f, 0f, null);

            // The sheet is 0.20 long, and its tube radius equals its centre height, so the roll
            // rests on the table plane at y = 0.
            float sheetLen = 0.20f, sheetLift = 0.018f;
            // The rolled sheet lying flat on the table, with its rolled-up ends.
            m.Tube(new Vector3(-sheetLen * 0.5f, sheetLift, 0f), new Vector3(sheetLen * 0.5f, sheetLift, 0f),
                sheetLift, sheetLift, Label, 20, false);
            // The loop runs twice with side = -1 and +1, mirroring every end detail onto both ends
            // along x.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 spine = new Vector3(side * sheetLen * 0.5f, sheetLift, 0f);
                // A two-point profile running from radius sheetLift to 0.001 at the same axial
                // position sweeps a flat disc that closes the tube end.
                m.Lathe(spine, Vector3.right * side, new[] { new Vector2(sheetLift, 0f), new Vector2(0.001f, 0f) },
                    new GearMat(new Color(0.78f, 0.70f, 0.52f), 0f, 0.15f, 0f, "parchment"), 20);
                // Three thin rings at 1/4, 2/4 and 3/4 of the roll radius sit 0.0005 beyond the
                // end cap, so they are not coplanar with it.
                for (int l = 1; l <= 3; l++)
                    m.Torus(spine + Vector3.right * side * 0.0005f, Vector3.right, sheetLift * l / 4f, 0.0007f,
                        new GearMat(new Color(0.60f, 0.52f, 0.36f), 0f, 0.10f, 0f, null), 18, 3);
                // The staves poking out: short stubby dowels on each end.
                var stave = new GearMat(new Color(0.36f, 0.22f, 0.12f), 0f, 0.35f, 0f, "woodgrain");
                // The dowel leaves the end cap along ±x for 0.014, and the knob lathe below starts
                // exactly at the dowel tip.
                m.Tube(spine, spine + Vector3.right * side * 0.014f, 0.004f, 0.004f, stave, 8, true);
                m.Lathe(spine + Vector3.right * side * 0.014f, Vector3.right * side,
                    new[] { new Vector2(0.004f, 0f), new Vector2(0.009f, 0.004f), new Vector2(0.008f, 0.012f), new Vector2(0.002f, 0.016f) }, stave, 12);
            }

            // The loose end of the sheet lying on the table.
            var ribbon = new List<GearMesh.Ring>();
            // Nine rings, s = 0..8, trace the loose flap forward along +z from 0.0054 to 0.0754.
            for (int s = 0; s <= 8; s++)
            {
                float u = s / 8f;
                // The height eases from 0.0025 + 0.002 = 0.0045 at u = 0 down to 0.0015 at u = 1,
                // so the flap drops from the roll onto the table.
                Vector3 p = new Vector3(0f, Mathf.Lerp(0.0025f, 0.0015f, u) + (1f - u) * (1f - u) * 0.002f, sheetLift * 0.3f + u * 0.07f);
                // The second ring vector sets the flap's width at 0.48 of the sheet length, and
                // the third gives a very thin thickness.
                ribbon.Add(new GearMesh.Ring(p, Vector3.right * sheetLen * 0.48f, Vector3.up * 0.0008f));
            }
            m.Loft(ribbon, Label, 4);

            // Little dark strokes of writing on the loose end.
            var red = new GearMat(new Color(0.12f, 0.08f, 0.06f), 0f, 0.2f, 0f, null);
            for (int band = 0; band < 4; band++)
            {
                // Band 0 sits at z = 0.0054 + 0.025 = 0.0304, and each following band is 0.012
                // further out on the flap.
                float z = sheetLift * 0.3f + 0.025f + band * 0.012f;
                // x steps by 0.014 from -0.08 while below 0.08, giving 12 stroke slots per band.
                for (float x = -sheetLen * 0.4f; x < sheetLen * 0.4f; x += 0.014f)
                {
                    // Only slots whose hash value exceeds 0.15 get a stroke, which leaves
                    // irregular gaps that read as words.
                    if (GearTex.Hash(Mathf.RoundToInt(x * 1000f), band, 3) > 0.15f)
                        m.Box(new Vector3(x + 0.005f, 0.0034f, z), new Vector3(0.009f, 0.0005f, 0.0012f + 0.0006f), red);
                }
            }

            // Two cords tied around the roll.
            m.Torus(new Vector3(0f, sheetLift, 0f), Vector3.right, sheetLift + 0.0012f, 0.0018f, sealMat, 22, 4);
            m.Torus(new Vector3(StrapThickF78, sheetLift, 0f), Vector3.right, sheetLift + 0.0012f, 0.0018f, sealMat, 22, 4);

            // The cord ends hanging down, and a wax disc with the school sigil over the knot.
            for (int side = -1; side <= 1; side += 2)
                m.Path(new[]
                {
                    new Vector3(0.006f, sheetLift * 2f + 0.001f, 0.002f),
                    new Vector3(0.006f + side * StrapThickF78, sheetLift * 1.5f, sheetLift + 0.01f),
                    new Vector3(0.006f + side * RingR, 0.002f, sheetLift + RingY)
                }, u => 0.0022f, sealMat, 5, true, 0.3f);
            // The wax seal sits just forward of the roll at z = sheetLift + 0.003 and tilts toward
            // the viewer along forward plus 0.3 up.
            Vector3 seal = new Vector3(0.006f, sheetLift + 0.005f, sheetLift + 0.003f);
            m.Cabochon(seal, (Vector3.forward + Vector3.up * 0.3f).normalized, 0.009f, 0.009f, 0.004f, sigilMat, 12);
            // The sigil ring shares the seal's tilt axis and is pushed slightly along it, so it
            // sits on the face of the disc.
            m.Torus(seal + new Vector3(0f, 0.0012f, 0.0035f), (Vector3.forward + Vector3.up * 0.3f).normalized, 0.0055f, 0.0008f, sigilMat, 14, 3);
            return m;
        }

        // --- shared helpers ---------------------------------------------------------

        static float Bump(float a, float at, float widthDeg)
        {
            // Gaussian falloff on the shortest wrapped angle, measured in degrees, so angles near
            // 0 and near 2π count as close. Equal angles give 1, a gap of widthDeg gives e^-1 ≈
            // 0.37, and a gap of twice that gives e^-4 ≈ 0.018.
            return Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(a * Mathf.Rad2Deg, at * Mathf.Rad2Deg) / widthDeg, 2f));
        }

        // A flat hide sheet: radius R(angle) scaled by v, height H(angle, v), stretched
        // by sx along x. Returns the mapping from (angle, v) to a point on the sheet.
        static Func<float, float, Vector3> HideSheet(GearMesh m, Func<float, float> R,
            Func<float, float, float> H, float sx, float thick, GearMat mat, int nu = 72, int nv = 14)
        {
            // v runs from 0 at the centre to 1 at the rim. Only x is stretched by sx, and the
            // height comes straight from H without scaling.
            Func<float, float, Vector3> P = (a, v) =>
            {
                float r = R(a) * v;
                return new Vector3(Mathf.Cos(a) * r * sx, H(a, v), Mathf.Sin(a) * r);
            };
            // u in 0..1 is mapped to an angle through 6.2832, about 2π, so one sweep of u covers
            // the whole outline.
            m.Sheet(((u, v) => P(u * 6.2832f, v)), nu, nv, thick, mat, true);
            // The returned P lets callers place scales, claws and spots on the same surface the
            // sheet was built from.
            return P;
        }

        /// <summary>
        /// Returns true when an id was drawn into m. Unknown ids go on to PotionDrops2, whose false
        /// result passes back to the caller.
        /// </summary>
        static bool PotionDrops(GearMesh m, string id)
        {
            switch (id)
            {
                case "HezrouHide": HezrouHide(m); return true;
                case "PolarBearFur": PolarBearRug(m); return true;
                default: return PotionDrops2(m, id);
            }
        }

        // A lumpy drab pelt laid flat: bumps toward the edge on angles for the limbs and
        // the tail, rough gnawed-looking edge, darker spots and hairy bits on top.
        static void HezrouHide(GearMesh m)
        {
            var skin = new GearMat(new Color(0.33f, 0.40f, 0.16f), 0f, 0.62f, 0f, null);
            var dark = new GearMat(new Color(0.40f, 0.43f, 0.17f), 0f, 0.5f, 0f, null);
            var spot = new GearMat(new Color(0.17f, 0.22f, 0.08f), 0f, 0.5f, 0f, null);
            var claw = new GearMat(new Color(0.62f, 0.60f, 0.36f), 0f, 0.5f, 0f, null);
            var stub = Matte(0.12f, 0.10f, 0.08f, 0.5f);
            // The four limb angles are in radians and are not symmetric about the x axis, which
            // gives the hide an uneven outline.
            float[] legs = { 0.85f, 2.30f, 3.98f, 5.43f };
            Func<float, float> R = a =>
            {
                // Example at a = 0.85, the first limb: the base 0.07 plus the full 0.052 lobe is
                // 0.122. The 2.30 limb lies about 83° away and adds almost nothing, and the tail
                // lobe at 0 lies about 49° away and adds 0.032·e^-2.64 ≈ 0.0023, for r ≈ 0.124
                // before the ripple.
                float r = 0.07f;
                foreach (float c in legs)
                    r += 0.052f * Bump(a, c, 26f);
                r += 0.032f * Bump(a, 0f, 30f);
                // Two sine ripples of ±5% and ±3% roughen the outline without shifting the lobe
                // centres.
                return r * (1f + 0.05f * Mathf.Sin(a * 9f + 1f) + 0.03f * Mathf.Sin(a * 17f));
            };
            // At the centre, v = 0, the first two terms give 0.017 and the v-weighted wobble
            // vanishes. The last term raises only the region near angle 2.30 and toward the rim,
            // forming the lifted flap.
            Func<float, float, float> H = (a, v) =>
                0.006f + 0.011f * (1f - v * v) + v * (0.0022f * Mathf.Sin(a * 7f + v * 9f) + 0.0016f * Mathf.Sin(v * 23f + a * 3f))
                    + 0.006f * Smooth01(0.8f, 1f, v) * (0.4f + 0.6f * Mathf.Abs(Mathf.Sin(a * 2.5f)))
                    + 0.050f * Mathf.Pow(Smooth01(0.55f, 1f, v), 1.6f) * Bump(a, 2.30f, 26f);
            Func<float, float, Vector3> P = HideSheet(m, R, H, 1.2f, 0.005f, skin);

            // Horny scales on the raised flap, a dark rim around the edge, claws on the
            // limbs, a double row of warts, darker blotches, creases and raised spots.
            for (int k = 0; k < 6; k++)
            {
                // k = 0..5 gives angles 2.075 to 2.525, centred on the flap at 2.30 with 0.09 rad
                // spacing.
                float aa = 2.30f + (k - 2.5f) * 0.09f;
                Vector3 p = P(aa, 0.90f) + Vector3.up * 0.0032f;
                m.Ellipsoid(p, new Vector3(Mathf.Cos(aa) * 1.2f, 0.8f, Mathf.Sin(aa)).normalized * 0.009f,
                    Vector3.Cross(new Vector3(Mathf.Cos(aa), 0f, Mathf.Sin(aa)), Vector3.up) * 0.008f,
                    Vector3.up * 0.0012f, claw, 6);
            }
            var warts = new List<Vector3>();
            // 97 points from angle 0 to 6.2832 place the first and last point at the same rim
            // spot, so the edge path closes on itself.
            for (int p = 0; p <= 96; p++)
            {
                float a2 = p / 96f * 6.2832f;
                warts.Add(P(a2, 0.995f) + Vector3.up * 0.0012f);
            }
            m.Path(warts, u => 0.0034f, spot, 5, false);
            for (int li = 0; li < legs.Length; li++)
                for (int x = -1; x <= 1; x++)
                {
                    // Three claws per limb at offsets of -0.11, 0 and +0.11 rad make 12 in all.
                    float a2 = legs[li] + x * 0.11f;
                    Vector3 p = P(a2, 0.95f) + Vector3.up * 0.0045f;
                    // The cosine is scaled by 1.2, the same sx passed to HideSheet, so claw
                    // directions follow the stretched outline.
                    Vector3 hairDir = new Vector3(Mathf.Cos(a2) * 1.2f, 0f, Mathf.Sin(a2)).normalized;
                    HookClaw(m, p, hairDir, Vector3.down, 0.026f, 0.0034f, stub);
                }
            for (int side = -1; side <= 1; side += 2)
                for (int k = 0; k < 7; k++)
                {
                    // Seven steps from x = -0.075 to 0.085 on each of the rows at z = ±0.014.
                    float x = Mathf.Lerp(-0.075f, 0.085f, k / 6f);
                    Vector3 sd = new Vector3(x, 0f, side * 0.014f);
                    // Estimates the sheet's v from an ellipse with semi-axes 0.102 and 0.085,
                    // clamped to 1 below. Example: x = 0.085, z = 0.014 gives sqrt(0.833² +
                    // 0.165²) ≈ 0.85.
                    float rho = Mathf.Sqrt(x / 0.102f * (x / 0.102f) + sd.z / 0.085f * (sd.z / 0.085f));
                    // Dividing x by 1.2 undoes the sheet stretch before taking the angle, so H is
                    // sampled where the gem actually lies.
                    float h = H(Mathf.Atan2(sd.z, x / 1.2f), Mathf.Clamp01(rho));
                    m.Gem(new Vector3(x, h + 0.002f, sd.z), Vector3.up, 0.0042f, Matte(0.42f, 0.38f, 0.16f, 0.35f));
                }
            for (int k = 0; k < 9; k++)
            {
                // Each loop draws its values from its own Hs offset range (400, 410, 420 and so
                // on), so the loops do not share inputs.
                float a = Hs(k + 400) * 6.2832f;
                float v = 0.25f + 0.6f * Hs(k + 410);
                for (int n = 0; n < 6; n++)
                {
                    float aa = a + (Hs(k * 7 + n + 420) - 0.5f) * 0.5f;
                    // Clamping keeps vv within the 0..1 domain that P is built for.
                    float vv = Mathf.Clamp01(v + (Hs(k * 7 + n + 450) - 0.5f) * 0.18f);
                    Vector3 p = P(aa, vv);
                    float hh = 0.0026f + 0.004f * Hs(k * 7 + n + 480);
                    // Each blob is sunk by 15% of its height so it merges into the skin. Within a
                    // cluster, blobs n = 0 and n = 3 use the spot material and the rest use dark.
                    m.Ellipsoid(p - Vector3.up * (hh * 0.15f), Vector3.right * hh, Vector3.up * hh * 0.85f,
                        Vector3.forward * hh, (n % 3 == 0) ? spot : dark, 8);
                }
            }
            // Crinkly curved creases across the skin.
            for (int k = 0; k < 10; k++)
            {
                float a0 = Hs(k + 600) * 6.2832f;
                float v0 = 0.3f + 0.45f * Hs(k + 610);
                float span = 0.5f + 0.4f * Hs(k + 620);
                // The crease follows the surface along an arc of angle while v wobbles by ±0.05,
                // lifted 0.0016 so it shows above the skin.
                m.Path(Curve(t => P(a0 + span * t, v0 + 0.05f * Mathf.Sin(t * 5f + k)) + Vector3.up * 0.0016f, 8),
                    u => 0.0011f * Mathf.Sin(Mathf.PI * (0.1f + 0.8f * u)), spot, 4, false);
            }
            // Worn raised spots over the surface.
            for (int k = 0; k < 14; k++)
            {
                float a = Hs(k + 500) * 6.2832f;
                float v = 0.2f + 0.7f * Hs(k + 520);
                Vector3 p = P(a, v);
                float hh = 0.007f + 0.008f * Hs(k + 540);
                // The flat spot's two in-plane axes are rotated by 3a, and the second is 0.6 as
                // long, so neighbouring spots point different ways.
                m.Ellipsoid(p + Vector3.up * 0.0026f, new Vector3(Mathf.Cos(a * 3f), 0, Mathf.Sin(a * 3f)) * hh, Vector3.up * 0.0008f,
                    new Vector3(-Mathf.Sin(a * 3f), 0f, Mathf.Cos(a * 3f)) * hh * 0.6f, spot, 7);
            }
        }

        // A thick white bear-skin rug: four paws and a tail on the outline, shingled guard
        // hairs, a fringed rim, claws on the paws and a raised head.
        static void PolarBearRug(GearMesh m)
        {
            var fur = Matte(0.95f, 0.95f, 0.92f, 0.08f);
            var under = Matte(0.80f, 0.81f, 0.82f, 0.08f);
            var cream = Matte(0.90f, 0.88f, 0.80f, 0.08f);
            var eyeMat = new GearMat(new Color(0.03f, 0.03f, 0.04f), 0f, 0.8f, 0f, null);
            var claw = Matte(0.10f, 0.10f, 0.11f, 0.55f);
            // The limbs sit at ±0.75 and ±2.35, mirrored across the x axis, so the rug is
            // left–right symmetric.
            float[] legs = { 0.75f, -0.75f, 2.35f, -2.35f };
            Func<float, float> R = a =>
            {
                // The cos(2a) term lengthens the outline along x. The head lobe at 0 (14°) and the
                // narrower tail lobe at π (9°) follow. Example at a = 0: 0.078 + 0.012 + 0.022
                // gives about 0.112, since the limbs 43° away add only about 0.0002 each.
                float r = 0.078f + 0.012f * Mathf.Cos(a * 2f);
                foreach (float c in legs)
                    r += 0.070f * Bump(a, c, 17f);
                r += 0.022f * Bump(a, 0f, 14f) + 0.018f * Bump(a, Mathf.PI, 9f);
                return r * (1f + 0.025f * Mathf.Sin(a * 13f));
            };
            // Centre height is 0.0035 + 0.006 = 0.0095, falling toward the rim, with a small
            // wobble scaled by v.
            Func<float, float, float> H = (a, v) => 0.0035f + 0.006f * (1f - v * v) + 0.0012f * Mathf.Sin(a * 5f + v * 8f) * v;
            Func<float, float, Vector3> P = HideSheet(m, R, H, 1.25f, 0.004f, fur, 80, 12);

            // Guard hairs shingled over the pelt.
            for (int k = 0; k < 300; k++)
            {
                float a = Hs(k + 600) * 6.2832f;
                // The square root lifts fractions toward 1, so more hairs land on the larger outer
                // rings. The 0.93 cap keeps them inside the rim fringe.
                float v = Mathf.Sqrt(Hs(k + 640)) * 0.93f;
                Vector3 b = P(a, v);
                // Hair points outward, more so toward the rim, and is pulled toward -x, away from
                // the head at +x, with a small random sideways jitter.
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.3f + v) + Vector3.left * 0.6f
                    + new Vector3(Hs(k + 680) - 0.5f, 0f, Hs(k + 700) - 0.5f) * 0.4f;
                FurShingle(m, b - Vector3.up * 0.0008f, dir, Vector3.up, 0.028f + 0.01f * Hs(k + 720), 0.017f, 0.0034f,
                    (k % 4 == 0) ? under : ((k % 7 == 0) ? cream : fur));
            }
            // Longer, loosely combed hairs fringing the rim.
            for (int k = 0; k < 80; k++)
            {
                float a = k / 80f * 6.2832f + Hs(k + 760) * 0.05f;
                Vector3 b = P(a, 0.93f);
                Vector3 dir = new Vector3(Mathf.Cos(a) * 1.25f, 0f, Mathf.Sin(a)).normalized;
                // The root height is forced to 0.003. HairClump then eases the height from that
                // value toward the clump's own radius, so the fringe settles onto the table.
                HairClump(m, new Vector3(b.x, 0.003f, b.z), dir, RingR + 0.01f * Hs(k + 780), 0.0045f,
                    (k % 3 == 0) ? under : fur, 0.12f, k * 1.7f);
            }
            // Claws along the tip of each paw.
            foreach (float c in legs)
                for (int k = -2; k <= 2; k++)
                {
                    // Five claws per paw spaced 0.07 rad apart at the very rim, v = 1, make 20 in
                    // all.
                    float a = c + k * 0.07f;
                    Vector3 p = P(a, 1f) + Vector3.up * 0.002f;
                    Vector3 dir = new Vector3(Mathf.Cos(a) * 1.25f, 0f, Mathf.Sin(a)).normalized;
                    HookClaw(m, p, dir, Vector3.down, 0.024f, 0.003f, claw);
                }
            // The head: skull and snout, a dark nose and mouth lines, eyes and ears,
            // and fur shingles over it.
            Vector3 eye = new Vector3(0.155f, 0.03f, 0f);
            // The head sits at x = 0.155, in front of the head lobe of the outline. The following
            // ellipsoid is the lower, rearward mass that joins it to the pelt.
            m.Ellipsoid(eye, Vector3.right * 0.04f, Vector3.up * 0.027f, Vector3.forward * 0.035f, fur, 14);
            m.Ellipsoid(eye + new Vector3(-0.03f, -0.012f, 0f), Vector3.right * 0.03f, Vector3.up * 0.018f,
                Vector3.forward * 0.037f, fur, 12);
            Vector3 nose = eye + new Vector3(0.048f, -0.008f, 0f);
            m.Ellipsoid(nose, Vector3.right * 0.034f, Vector3.up * 0.016f, Vector3.forward * 0.019f, fur, 12);
            m.Ellipsoid(nose + new Vector3(0.006f, -0.011f, 0f), Vector3.right * 0.026f, Vector3.up * 0.006f, Vector3.forward * 0.016f, cream, 10);
            m.Ellipsoid(nose + new Vector3(0.033f, 0.004f, 0f), Vector3.right * 0.006f, Vector3.up * 0.0068f,
                Vector3.forward * 0.0105f, eyeMat, 10);
            // The two mouth lines start at the same point under the nose and mirror each other in
            // z.
            m.Path(new[] { nose + new Vector3(0.03f, -0.006f, 0f), nose + new Vector3(0.01f, -0.0095f, 0.016f), nose + new Vector3(-0.012f, -0.008f, 0.019f) },
                u => 0.0011f, eyeMat, 4);
            m.Path(new[] { nose + new Vector3(0.03f, -0.006f, 0f), nose + new Vector3(0.01f, -0.0095f, -0.016f), nose + new Vector3(-0.012f, -0.008f, -0.019f) },
                u => 0.0011f, eyeMat, 4);
            foreach (float sd in new[] { -1f, 1f })
            {
                m.Ball(eye + new Vector3(0.026f, 0.01f, sd * 0.018f), 0.0042f, eyeMat, 8);
                Vector3 e = eye + new Vector3(-0.014f, 0.022f, sd * 0.025f);
                m.Ellipsoid(e, Vector3.right * 0.0045f, Vector3.up * 0.0095f, Vector3.forward * 0.0095f, fur, 8);
                // The inner ear is a smaller ellipsoid pushed 0.0032 toward +x inside the outer
                // ear, so its darker material shows on the front.
                m.Ellipsoid(e + Vector3.right * 0.0032f, Vector3.right * 0.0015f, Vector3.up * 0.006f, Vector3.forward * 0.006f,
                    Matte(0.55f, 0.50f, 0.50f, 0.2f), 6);
            }
            for (int k = 0; k < 56; k++)
            {
                float a = Mathf.Lerp(-2.3f, 2.3f, Hs(k + 820));
                float b = Mathf.Lerp(0.25f, 1.3f, Hs(k + 840));
                // Even k place shingles on the rear head mass and odd k on the main skull, each
                // using that ellipsoid's radii.
                bool atEye = k % 2 == 0;
                Vector3 c = atEye ? eye + new Vector3(-0.03f, -0.012f, 0f) : eye;
                float rbx = atEye ? 0.03f : 0.04f;
                float rby = atEye ? 0.018f : 0.027f;
                float rbz = atEye ? 0.037f : 0.035f;
                // Azimuth a is limited to ±2.3 rad, and the negated cos(a) term puts a = 0 at the
                // back (-x). Shingles therefore stay off the face near +x, and the x spread is
                // narrowed by 0.6.
                Vector3 nrm = new Vector3(-Mathf.Cos(b) * Mathf.Cos(a) * 0.6f, Mathf.Sin(b), Mathf.Cos(b) * Mathf.Sin(a));
                // Scaling the surface point by 0.96 sits each shingle just inside its ellipsoid,
                // so it does not float.
                Vector3 pp = c + new Vector3(nrm.x * rbx, nrm.y * rby, nrm.z * rbz) * 0.96f;
                // FurShingle normalizes nrm itself, so this unnormalized direction is safe to
                // pass.
                FurShingle(m, pp, Vector3.left + nrm.z * Vector3.forward * 0.3f, nrm, 0.016f, 0.012f, 0.0026f, (k % 4 == 0) ? under : fur);
            }
        }

        // A tapering clump of hair lying along dir from root, waving sideways and
        // sagging onto the surface, optionally lifted in the middle.
        static void HairClump(GearMesh m, Vector3 root, Vector3 dir, float len, float r0, GearMat mat, float wave, float ph, float lift = 0f)
        {
            // Only the horizontal part of dir is kept, so clumps always lie along the table.
            dir = new Vector3(dir.x, 0f, dir.z).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            // The radius is r0 at the root and falls to about 0.06·r0 at the tip, with a slight
            // bulge from the sine.
            Func<float, float> radius = u => r0 * (0.06f + 0.94f * (1f - Mathf.Pow(u, 1.7f))) * (1f + 0.18f * Mathf.Sin(u * 3.1f));
            var pts = new List<Vector3>();
            for (int i = 0; i <= 10; i++)
            {
                float u = i / 10f;
                // The sideways wave is multiplied by u, so the root stays fixed and the sway grows
                // toward the tip.
                Vector3 h = root + dir * (len * u) + side * (Mathf.Sin(ph + u * 5.5f) * wave * len * u);
                // root.y fades quadratically to 0 at the tip. The 0.75·radius term keeps the
                // strand resting on the surface, and lift adds an arch that peaks at u = 0.5.
                h.y = root.y * (1f - u) * (1f - u) + radius(u) * 0.75f + lift * Mathf.Sin(Mathf.PI * u);
                pts.Add(h);
            }
            m.Path(pts, radius, mat, 7);
        }

        static void FurShingle(GearMesh m, Vector3 p, Vector3 dir, Vector3 nrm, float len, float wid, float h, GearMat mat)
        {
            nrm = nrm.normalized;
            // Removes the part of dir along the normal, so the shingle lies tangent to the
            // surface, and side completes a right-handed frame.
            dir = (dir - Vector3.Dot(dir, nrm) * nrm).normalized;
            Vector3 side = Vector3.Cross(nrm, dir);
            // The centre sits 0.42 of the length ahead of p and 0.55·h above it. The long axis is
            // tilted 0.18 toward the normal, so the free end lifts like an overlapping shingle.
            m.Ellipsoid(p + dir * (len * 0.42f) + nrm * (h * 0.55f),
                (dir + nrm * 0.18f).normalized * (len * 0.5f), nrm * h, side * (wid * 0.5f), mat, 7);
        }

        // Signed power: keeps a fraction's sign instead of NaN-ing on its negative half.
        static float SgnPow(float x, float e)
        {
            // Example: SgnPow(-0.25, 0.5) is -0.5, where a plain Pow would give NaN.
            return Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), e);
        }

        /// <summary>
        /// The second dispatch stage returns false for any id it does not list, which tells the
        /// caller nothing was drawn.
        /// </summary>
        static bool PotionDrops2(GearMesh m, string id)
        {
            switch (id)
            {
                case "YetiFur": YetiLock(m); return true;
                case "BlinkDogFur": BlinkLock(m); return true;
                case "AbominablePelt": AbominableRoll(m); return true;
                case "HagHeartstone": HeartOfStone(m, false); return true;
                case "GargoyleHeart": HeartOfStone(m, true); return true;
                case "SpriteDust": SpritePouch(m); return true;
                case "GolemClay": GolemClayLump(m); return true;
                default: return false;
            }
        }

        // A lock of shaggy snow-white hair gathered with a ribbon.
        static void YetiLock(GearMesh m)
        {
            var white = Matte(0.95f, 0.96f, 0.98f, 0.06f);
            var shade = Matte(0.76f, 0.8f, 0.87f, 0.06f);
            var icy = Matte(0.87f, 0.89f, 0.93f, 0.06f);
            Vector3 root = new Vector3(-0.085f, 0.014f, 0f);
            // The gathered base runs along +x from 0.012 behind root to 0.038 ahead of it,
            // narrowing in radius from 0.019 to 0.015.
            m.Path(Curve(t => root + new Vector3(-0.012f + 0.05f * t, 0.002f * (1f - t), 0f), 6),
                u => Mathf.Lerp(0.019f, 0.015f, u), icy, 12);
            for (int k = 0; k < 26; k++)
            {
                // The spread angle is centred on +x, so the clumps fan forward from the base.
                float along = (Hs(k + 31) - 0.5f) * 0.6f;
                float len = 0.12f + 0.065f * Hs(k + 37);
                float r0 = 0.0075f + 0.0045f * Hs(k + 41);
                Vector3 from = root + new Vector3(0.02f + 0.01f * Hs(k + 39), (Hs(k + 43) - 0.3f) * 0.012f, (Hs(k + 47) - 0.5f) * 0.026f);
                HairClump(m, from, new Vector3(Mathf.Cos(along), 0f, Mathf.Sin(along)), len, r0,
                    (k % 4 == 0) ? shade : ((k % 3 == 0) ? icy : white), 0.05f + 0.05f * Hs(k + 53),
                    Hs(k + 59) * 6.28f, 0.004f * Hs(k + 61));
            }
            // A tuft doubled back over the pile to hide the join.
            for (int k = 0; k < 9; k++)
                HairClump(m, root + new Vector3(-0.004f, 0.006f, (Hs(k + 71) - 0.5f) * 0.022f),
                    new Vector3(-1f, 0f, (Hs(k + 73) - 0.5f) * 1.1f), 0.032f, 0.0065f,
                    (k % 3 == 0) ? shade : white, 0.08f, k);
            FurLock(m, root + Vector3.right * 0.03f, Vector3.right, 0.15f, 0.0011f, white, shade, 30, 0.03f, 23, 0.4f, 0.1f);
            // The ribbon: three rings around the root.
            var red = Matte(0.4f, 0.26f, 0.14f, 0.25f);
            // The three rings step along x by 0.0055 and shrink slightly in radius, from 0.0195
            // down to 0.0187.
            for (int k = 0; k < 3; k++)
                m.Torus(root + new Vector3(0.008f + k * 0.0055f, 0.0015f, 0f), Vector3.right, 0.0195f - k * 0.0004f,
                    0.0026f, red, 18, 5);
            var frost = GearMat.Gem(new Color(0.78f, 0.94f, 1f), 0.55f);
            // Seven small frost crystals run along x from -0.10 in steps of 0.0085, each tilted by
            // its own jitter around up.
            for (int k = 0; k < 7; k++)
                m.Gem(new Vector3(-0.10f + k * 0.0085f, 0.029f + 0.0015f * Hs(k + 3), (Hs(k + 8) - 0.5f) * 0.012f),
                    new Vector3(Hs(k + 5) - 0.5f, 1f, Hs(k + 6) - 0.5f), 0.0042f, frost);
        }
    }
}
