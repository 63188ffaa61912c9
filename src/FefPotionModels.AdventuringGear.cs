/*
 * Builds procedural 3D models of six pieces of adventuring gear by adding primitives to a
 * caller-supplied GearMesh: balls, tubes, boxes, tori, cabochons, swept paths and ellipsoids.
 * PotionF2 picks a model by its string id. Each branch lays out its coordinates by hand, mostly
 * resting on the y = 0 plane, and repeats parts with loops over mirrored sign arrays or stepped
 * offsets. Materials come from three locals made on every call, from locals made inside a branch,
 * and from static materials and size constants of FefPotionModels such as Iron, Silver, Gold,
 * Glass, Twine, RingY and StrapThickF78. An id that matches no case adds nothing and returns
 * false.
 */
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using System.Collections.Generic;
using HarmonyLib;
using System.IO;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FefPotionModels
    {


        /// <summary>
        /// Returns true after adding the model for a recognised id. The switch matches ids exactly
        /// and case-sensitively, so a null or misspelled id falls through to default.
        /// </summary>
        private static bool PotionF2(GearMesh m, string id)
        {
            // These shared materials are rebuilt on each call. The one named silver has a warm
            // gold-brown colour; the Spyglass branch also uses it as brass. It is a different
            // material from the static Silver.
            var silver = new GearMat(new Color(0.75f, 0.58f, 0.22f), 0.8f, 0.5f, 0f, "plate");
            var wood = new GearMat(new Color(0.42f, FoldW, 0.16f), 0f, 0.2f, 0f, "woodgrain");
            var linen = new GearMat(new Color(0.9f, 0.86f, 0.74f), 0f, 0.1f, 0f, "weave");
            switch (id)
            {
                // Six caltrops: the first four have base height 0, and the last two have raised
                // base heights of 0.026 and 0.024, so they sit above the others.
                case "Caltrops":
                    {
                        // iron tetrahedra
                        var dark = new GearMat(new Color(0.24f, 0.2f, 0.18f), 0.6f, 0.3f, 0f, "plate");
                        var pts = new Vector3[]
                        {
                            new Vector3(-0.04f, 0f, 0.01f), new Vector3(0f, 0f, -0.035f),
                            new Vector3(0.04f, 0f, StrapThickF78), new Vector3(StrapThickF78, 0f, 0.04f),
                            new Vector3(-0.005f, 0.026f, 0f), new Vector3(RingR, 0.024f, -0.012f)
                        };
                        for (int i = 0; i < pts.Length; i++)
                        {
                            // The lift of 0.017333 is a little more than a lower leg's vertical
                            // drop of 0.046 × 0.333 ≈ 0.0153. So for a caltrop with base y = 0,
                            // the three lower tips end about 0.002 above the ground plane.
                            Vector3 p = pts[i] + new Vector3(0f, 0.017333332f, 0f);
                            // r turns each caltrop by a further 1.9 rad. Taken modulo the legs'
                            // 120° symmetry this gives six different orientations, so the copies
                            // don't look identical.
                            float r = i * 1.9f;
                            // Even-indexed caltrops use Iron and odd-indexed ones use the darker
                            // local iron, so neighbours differ.
                            GearMat mat = i % 2 == 0 ? Iron : dark;
                            m.Ball(p, 0.0085f, mat, 8);
                            // The upward spike is split at 62% of its 0.046 length: a thicker
                            // tapered shaft in the body material, then a Silver needle tip that
                            // narrows to 0.0004.
                            m.Tube(p, p + Vector3.up * 0.046f * 0.62f, 0.0066f, 0.0042f, mat, 7, true);
                            m.Tube(p + Vector3.up * 0.046f * 0.62f, p + Vector3.up * 0.046f, 0.0042f, 0.0004f, Silver, 7, true);
                            for (int j = 0; j < 3; j++)
                            {
                                // 2.0944 rad is 120°, which spaces the three lower legs evenly
                                // around the vertical spike.
                                float a = r + j * 2.0944f;
                                // The direction (0.943 cos a, -0.333, 0.943 sin a) has unit
                                // length, since 0.943² + 0.333² ≈ 1, and dips about 19.5° below
                                // horizontal. Together with the upward spike this gives the four
                                // legs of a regular tetrahedron, scaled to length 0.046.
                                Vector3 leg = new Vector3(0.943f * Mathf.Cos(a), -0.333f, 0.943f * Mathf.Sin(a)) * 0.046f;
                                // Each lower leg uses the same 62% split into a shaft and a Silver
                                // tip as the upward spike.
                                m.Tube(p, p + leg * 0.62f, 0.0066f, 0.0042f, mat, 7, true);
                                m.Tube(p + leg * 0.62f, p + leg, 0.0042f, 0.0004f, Silver, 7, true);
                            }
                        }
                        return true;
                    }
                // A leg-hold trap: a dark base plate, a rectangular iron frame, two toothed jaws,
                // a pan, a spring, a chain and a ground stake.
                case "HuntingTrap":
                    {
                        var dark = new GearMat(new Color(0.2f, 0.2f, 0.22f), 0.7f, 0.3f, 0f, "plate");
                        m.Box(new Vector3(0f, 0.006f, 0f), new Vector3(0.2f, StrapThickF78, 0.11f), dark);
                        float[] jaw = { -0.055f, 0.055f };
                        // Long frame rails run along x at z = ±0.055, and then end rails at x =
                        // ±0.1 close the rectangle; the jaw array is reused for both.
                        for (int j = 0; j < jaw.Length; j++)
                        {
                            float z = jaw[j];
                            m.Box(new Vector3(0f, 0.014f, z), new Vector3(0.2f, 0.008f, 0.008f), Iron);
                        }
                        jaw = new float[] { -0.1f, 0.1f };
                        for (int j = 0; j < jaw.Length; j++)
                        {
                            float x = jaw[j];
                            m.Box(new Vector3(x, 0.014f, 0f), new Vector3(0.008f, 0.008f, 0.11f), Iron);
                        }
                        // The two jaws are mirrored by s, and each one hinges on a pivot at z = s
                        // × 0.04.
                        for (int half = 0; half < 2; half++)
                        {
                            int s = half == 0 ? -1 : 1;
                            Vector3 piv = new Vector3(0f, RingR, s * 0.04f);
                            // jawNorm tilts up by 1.15 rad: sin ≈ 0.913 upward and cos ≈ 0.408
                            // toward -s. So each jaw leans toward the trap's centre line and the
                            // two jaws lean toward each other.
                            var jawNorm = new Vector3(0f, Mathf.Sin(1.15f), -s * Mathf.Cos(1.15f));
                            // A half torus from angle 0 to π forms the jaw's arc. It uses the same
                            // semi-axes (0.075 along x and 0.05 along jawNorm) that the tooth loop
                            // below samples.
                            m.Torus(piv, Vector3.right * 0.075f, jawNorm * 0.05f, 0.0045f, Iron, 20, 6, 0f, Mathf.PI, 1f);
                            // The hinge bar joins the two ends of the jaw arc at ±0.075 in x.
                            m.Tube(piv + Vector3.right * 0.075f, piv + Vector3.left * 0.075f, 0.0055f, 0.0055f, dark, 8, true);
                            // The teeth run from i = 1 to 9, so a goes from 18° to 162° and the
                            // arc ends at the hinge are skipped. For example, i = 5 gives a = π/2,
                            // which puts the tooth at the apex piv + jawNorm × 0.05.
                            for (int i = 1; i < 10; i++)
                            {
                                float a = Mathf.PI * i / 10f;
                                Vector3 tp = piv + Vector3.right * 0.075f * Mathf.Cos(a) + jawNorm * 0.05f * Mathf.Sin(a);
                                // outw is the unit vector from the tooth back toward the pivot. So
                                // each 0.016 tooth points inward across the jaw's opening and
                                // tapers to 0.0003.
                                Vector3 outw = -(tp - piv).normalized;
                                m.Tube(tp, tp + outw * 0.016f, 0.0032f, 0.0003f, Iron, 5, true);
                            }
                        }
                        // The central pan is a low dome in the local silver material at the middle
                        // of the plate.
                        m.Cabochon(new Vector3(0f, 0.017f, 0f), Vector3.up, 0.018f, 0.013f, 0.006f, silver, 12);
                        var dirt = new GearMat(new Color(0.42f, 0.22f, WandGripTop), 0.5f, 0.25f, 0f, "plate");
                        // There are eight rivets on each long rail, with x from -0.085 in 0.0243
                        // steps to about 0.085, so the row is symmetric about the centre.
                        for (int i = 0; i < 8; i++)
                        {
                            float px = -0.085f + i * 0.0243f;
                            m.Ball(new Vector3(px, 0.019f, -0.055f), 0.0042f, silver, 6);
                            m.Ball(new Vector3(px, 0.019f, 0.055f), 0.0042f, silver, 6);
                        }
                        // Two thin plates in the dirt material sit on either side of the pan, at z
                        // = ±0.0285.
                        var trig = new int[] { -1, 1 };
                        for (int t = 0; t < trig.Length; t++)
                        {
                            int s = trig[t];
                            m.Box(new Vector3(0f, 0.0125f, s * 0.0285f), new Vector3(WandGripTop, 0.003f, StrapThickF78), dirt);
                        }
                        var coil = new List<Vector3>();
                        // The spring uses 37 samples (i = 0..36) along x from -0.07 to 0.07. The
                        // phase f × 12π makes six full turns of radius 0.007 around an axis at y =
                        // 0.016, z = -0.003.
                        for (int i = 0; i <= 36; i++)
                        {
                            float f = i / 36f;
                            coil.Add(new Vector3(-0.07f + 0.14f * f, 0.016f + 0.007f * Mathf.Sin(f * Mathf.PI * 12f), -0.003f + 0.007f * Mathf.Cos(f * Mathf.PI * 12f)));
                        }
                        // A constant radius of 0.0018 turns the helix samples into a thin Silver
                        // wire.
                        m.Path(coil, u => 0.0018f, Silver, 5, false);
                        // Two iron loops at x = 0.115 and 0.14 lie at right angles to each other
                        // and lead from the frame toward the chain.
                        m.Torus(new Vector3(0.115f, 0.014f, 0f), Vector3.up, 0.016f, 0.0032f, Iron, 14, 5);
                        m.Torus(new Vector3(0.14f, 0.014f, 0f), Vector3.right, 0.014f, 0.0032f, Iron, 14, 5);
                        // Five chain links start at x = 0.158 and step by 0.019. Even links use
                        // the right axis and Iron, and odd links use the forward axis and Silver,
                        // so neighbouring links lie crosswise.
                        for (int i = 0; i < 5; i++)
                        {
                            m.Torus(new Vector3(0.158f + i * 0.019f, StrapThickF78, 0f), i % 2 == 0 ? Vector3.right : Vector3.forward, 0.01f, 0.0026f, i % 2 == 0 ? Iron : Silver, 12, 4);
                        }
                        m.Cabochon(new Vector3(0f, 0.0255f, 0f), Vector3.up, 0.008f, 0.008f, 0.004f, new GearMat(new Color(0.7f, WandGripTop, 0.1f), 0f, 0.4f, 0f, null), 8);
                        // A three-point iron path bends out past the -x end of the frame.
                        m.Path(new Vector3[] {
                            new Vector3(-0.1f, 0.016f, RingY), new Vector3(-0.11f, RingY, WandPommel), new Vector3(-0.1f, 0.016f, 0.06f)
                        }, u => 0.003f, Iron, 6, true);
                        m.Box(new Vector3(0.103f, 0.014f, 0f), new Vector3(StrapThickF78, StrapThickF78, RingY), Iron);
                        // A rod runs from the frame out to x = 0.245. Then a stake at x = 0.255
                        // tapers from 0.007 at y = 0.05 to 0.0015 at y = -0.005, just below ground
                        // level, and has a ring at its top.
                        m.Tube(new Vector3(0.1f, 0.014f, 0f), new Vector3(0.245f, StrapThickF78, 0f), 0.0032f, 0.0032f, Iron, 6, true);
                        m.Tube(new Vector3(0.255f, 0.05f, 0f), new Vector3(0.255f, -0.005f, 0f), 0.007f, 0.0015f, Iron, 8, true);
                        m.Torus(new Vector3(0.255f, 0.055f, 0f), Vector3.forward, StrapThickF78, 0.0035f, Iron, 14, 5);
                        m.Torus(new Vector3(0.24f, 0.014f, 0f), Vector3.up, 0.011f, 0.0036f, Iron, 12, 5);
                        return true;
                    }
                // A healer's kit: a leather box with a domed wooden lid, a cross emblem, vials on
                // top and a bandage roll beside it.
                case "HealersKit":
                    {
                        var red = new GearMat(new Color(0.8f, 0.1f, 0.1f), 0f, 0.4f, 0f, null);
                        var white = new GearMat(new Color(0.95f, 0.94f, 0.9f), 0f, 0.3f, 0f, "weave");
                        var leather = new GearMat(new Color(0.3f, 0.19f, 0.11f), 0f, 0.2f, 0f, "leather");
                        // The box measures 0.15 × 0.052 × 0.09 and is centred at y = 0.026. So its
                        // bottom rests on y = 0 and its top is at 0.052, where the lid dome
                        // begins.
                        m.Box(new Vector3(0f, 0.026f, 0f), new Vector3(0.15f, 0.052f, 0.09f), leather);
                        m.Cabochon(new Vector3(0f, 0.052f, 0f), Vector3.up, 0.075f, WandPommel, 0.016f, wood, 18);
                        // A white disc sits on the lid, with a red cross just above it made of two
                        // crossed 0.05 × 0.014 bars.
                        m.Cabochon(new Vector3(0f, 0.0675f, 0f), Vector3.up, 0.036f, 0.036f, 0.002f, white, 16);
                        m.Box(new Vector3(0f, 0.0705f, 0f), new Vector3(0.05f, 0.002f, 0.014f), red);
                        m.Box(new Vector3(0f, 0.0705f, 0f), new Vector3(0.014f, 0.002f, 0.05f), red);
                        float[] side = { -0.052f, 0.052f };
                        // Upright bands in the local silver material sit at x = ±0.052 and are
                        // slightly taller and deeper than the box.
                        for (int s = 0; s < side.Length; s++)
                        {
                            float x = side[s];
                            m.Box(new Vector3(x, 0.038f, 0f), new Vector3(StrapThickF78, 0.078f, 0.096f), silver);
                        }
                        m.Box(new Vector3(0f, WandPommel, 0.0475f), new Vector3(0.026f, RingY, 0.004f), silver);
                        side = new float[] { -0.075f, 0.075f };
                        // Corner studs sit at x = ±0.075, each one both at the bottom of the box
                        // (y = 0.003) and near its top (y = 0.05).
                        for (int s = 0; s < side.Length; s++)
                        {
                            float x = side[s];
                            foreach (float z in new float[] { -0.045f, WandPommel })
                            {
                                m.Ball(new Vector3(x, 0.003f, z), 0.007f, silver, 7);
                                m.Ball(new Vector3(x, 0.05f, z), 0.007f, silver, 7);
                            }
                        }
                        // Three short upright tubes stand along the back edge at z = -0.046,
                        // spaced by RingY.
                        for (int i = 0; i < 3; i++)
                        {
                            m.Tube(new Vector3(-0.03f + i * RingY, 0.052f, -0.046f), new Vector3(-0.03f + i * RingY, 0.061f, -0.046f), 0.0045f, 0.0045f, silver, 8, true);
                        }
                        m.Box(new Vector3(0f, RingY, 0.0462f), new Vector3(0.15f, 0.004f, 0.004f), linen);
                        // Two thin wooden slats lie across the lid at x = -0.03 and x = RingY.
                        m.Box(new Vector3(-0.03f, 0.0605f, 0f), new Vector3(StrapThickF78, 0.003f, 0.098f), wood);
                        m.Box(new Vector3(RingY, 0.0605f, 0f), new Vector3(StrapThickF78, 0.003f, 0.098f), wood);
                        m.Ball(new Vector3(0f, WandPommel, 0.0505f), 0.004f, Silver, 8);
                        // A wooden handle arch runs over the lid through four points, reaching y =
                        // 0.088 at its top.
                        m.Path(new Vector3[] {
                            new Vector3(-0.045f, 0.06f, 0f), new Vector3(-0.03f, 0.088f, 0f), new Vector3(RingY, 0.088f, 0f), new Vector3(WandPommel, 0.06f, 0f)
                        }, u => 0.0042f, wood, 8, true, 2.2f);
                        // The bandage roll sits beside the box at x = 0.095. It is a white
                        // cylinder of radius 0.016 with a linen band around its middle and a red
                        // core showing at one end.
                        m.Tube(new Vector3(0.095f, 0.016f, RingR), new Vector3(0.095f, 0.016f, -0.02f), 0.016f, 0.016f, white, 14, true);
                        m.Torus(new Vector3(0.095f, 0.016f, 0f), Vector3.forward, 0.0165f, 0.0015f, linen, 14, 4);
                        m.Tube(new Vector3(0.095f, 0.016f, RingR), new Vector3(0.095f, 0.016f, 0.0205f), 0.006f, 0.006f, red, 8, true);
                        var vials = new int[] { -1, 0, 1 };
                        // Three vials stand at x = -0.032, 0 and 0.032 at height 0.083. Each has a
                        // green GearMat.Gem body of radius 0.0095 up to RingY, then a narrower
                        // brown stopper up to 0.04.
                        for (int v = 0; v < vials.Length; v++)
                        {
                            Vector3 vp = new Vector3(vials[v] * 0.032f, 0.083f, 0f);
                            m.Tube(vp, vp + Vector3.up * RingY, 0.0095f, 0.0095f, GearMat.Gem(new Color(0.3f, 0.9f, 0.5f), 0.4f), 10, true);
                            m.Tube(vp + Vector3.up * RingY, vp + Vector3.up * 0.04f, 0.005f, 0.005f, new GearMat(new Color(0.55f, 0.35f, 0.18f), 0f, 0.3f, 0f, null), 8, true);
                        }
                        // A small white roll lies across the top, with a red ring at each end at x
                        // = ±0.035.
                        m.Tube(new Vector3(-0.035f, 0.0705f, RingY), new Vector3(0.035f, 0.0705f, RingY), 0.0085f, 0.0085f, white, 12, true);
                        m.Torus(new Vector3(-0.035f, 0.0705f, RingY), Vector3.right, 0.0088f, 0.0015f, red, 12, 4);
                        m.Torus(new Vector3(0.035f, 0.0705f, RingY), Vector3.right, 0.0088f, 0.0015f, red, 12, 4);
                        // A thin Silver rod ends in a flat ellipsoid head. The angle ranges
                        // -π/2..π/2 and 0..2π cover the whole ellipsoid surface.
                        m.Tube(new Vector3(-0.03f, 0.0665f, -0.03f), new Vector3(RingR, 0.0665f, -0.03f), 0.0028f, 0.0028f, Silver, 8, true);
                        m.Ellipsoid(new Vector3(RingY, 0.066f, -0.03f), Vector3.right * StrapThickF78, Vector3.up * 0.0035f, Vector3.forward * 0.009f, Silver, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                        side = new float[] { -0.046f, 0.046f };
                        // Four corner guards sit at x = ±0.078 and z = ±0.046, at the height of
                        // the box top.
                        for (int s = 0; s < side.Length; s++)
                        {
                            float z = side[s];
                            foreach (float x in new float[] { -0.078f, 0.078f })
                            {
                                m.Box(new Vector3(x, 0.052f, z), new Vector3(StrapThickF78, 0.016f, StrapThickF78), silver);
                            }
                        }
                        return true;
                    }
                // A lockpick roll laid open: a suede base 0.17 × 0.005 × 0.1 resting on y = 0,
                // with a wooden dowel across its -x edge.
                case "ThievesTools":
                    {
                        var black = new GearMat(new Color(0.18f, WandGripTop, 0.08f), 0f, 0.3f, 0f, "leather");
                        var suede = new GearMat(new Color(0.5f, 0.33f, 0.2f), 0f, 0.2f, 0f, "leather");
                        m.Box(new Vector3(0f, 0.0025f, 0f), new Vector3(0.17f, 0.01f * 0.5f, 0.1f), suede);
                        m.Tube(new Vector3(-0.085f, StrapThickF78, -0.05f), new Vector3(-0.085f, StrapThickF78, 0.05f), StrapThickF78, StrapThickF78, wood, 12, true);
                        m.Tube(new Vector3(-0.085f, StrapThickF78, -0.05f), new Vector3(-0.085f, StrapThickF78, -0.0505f), 0.009f, 0.009f, suede, 10, true);
                        // Six picks sit at z = -0.04 + 0.016i, up to 0.04. A thin black strip
                        // offset 0.008 in z runs between neighbouring slots.
                        for (int i = 0; i < 6; i++)
                        {
                            float z = -0.04f + i * 0.016f;
                            m.Box(new Vector3(-0f, 0.01f * 0.55f, z + 0.008f), new Vector3(0.15f, 0.001f, 0.0016f), black);
                            // len is 0.1, 0.096 or 0.092, depending on i % 3.
                            float len = 0.1f - 0.004f * (i % 3);
                            Vector3 handle = new Vector3(-0.065f, 0.01f * 0.75f, z);
                            Vector3 neck = new Vector3(-0.02f, 0.01f * 0.75f, z);
                            // Even picks have black handles. Among the odd picks, i = 1 (i % 3 ==
                            // 1) uses the first colour and i = 3 and 5 use the blue one.
                            m.Tube(handle, neck, 0.01f * 0.44f, 0.01f * 0.36f, i % 2 == 0 ? black :
                                new GearMat(i % 3 == 1 ? new Color(0.5f, WandGripTop, 0.1f) : new Color(0.15f, 0.25f, 0.4f), 0f, 0.3f, 0f, "leather"), 8, true);
                            m.Ball(handle, 0.01f * 0.44f, black, 6);
                            // The shaft runs from the neck at x = -0.02 forward by len -
                            // WandPommel.
                            Vector3 tip = neck + new Vector3(len - WandPommel, 0f, 0f);
                            m.Tube(neck, tip, 0.01f * 0.15f, 0.01f * 0.11f, Silver, 6, true);
                            // The tip shape depends on i % 3. A value of 0 (i = 0, 3) gives an
                            // upturned hook. A value of 1 (i = 1, 4) gives a two-segment bend
                            // sideways in z. A value of 2 (i = 2, 5) gives a small domed knob.
                            if (i % 3 == 0)
                            {
                                m.Tube(tip, tip + new Vector3(0.008f, 0.01f * 0.35f, 0f), 0.01f * 0.11f, 0.01f * 0.07f, Silver, 5, true);
                            }
                            else if (i % 3 == 1)
                            {
                                m.Tube(tip, tip + new Vector3(0.004f, 0f, 0.01f * 0.35f), 0.01f * 0.11f, 0.01f * 0.07f, Silver, 5, true);
                                m.Tube(tip + new Vector3(0.004f, 0f, 0.01f * 0.35f), tip + new Vector3(0.009f, 0f, 0.01f * 0.35f), 0.01f * 0.07f, 0.01f * 0.05f, Silver, 5, true);
                            }
                            else
                            {
                                m.Cabochon(tip, Vector3.up, 0.01f * 0.35f, 0.01f * 0.14f, 0.01f * 0.12f, Silver, 8);
                            }
                        }
                        // A thin leather flap covers the whole roll, just above the pick handles.
                        m.Box(new Vector3(0f, 0.01f * 0.62f, 0f), new Vector3(0.172f, 0.001f * 1.2f, 0.1f), new GearMat(new Color(0.34f, 0.2f, 0.11f), 0f, 0.15f, 0f, "leather"));
                        float[] band = { -0.047f, 0.047f };
                        // The stitching has 14 dashes along each edge at z = ±0.047, with x from
                        // -0.078 in 0.0122 steps to about 0.0806.
                        for (int s = 0; s < band.Length; s++)
                        {
                            float z = band[s];
                            for (int i = 0; i < 14; i++)
                            {
                                m.Box(new Vector3(-0.078f + i * 0.0122f, 0.01f * 0.66f, z), new Vector3(0.006f, 0.001f, 0.001f * 1.4f), linen);
                            }
                        }
                        // A red tie strip runs across the middle, with a small ring near its +z
                        // end.
                        m.Box(new Vector3(0f, 0.01f * 0.85f, 0f), new Vector3(StrapThickF78, 0.002f, 0.1f), new GearMat(new Color(0.55f, 0.1f, 0.08f), 0f, 0.3f, 0f, null));
                        m.Torus(new Vector3(0f, 0.011f, 0.046f), Vector3.up, 0.007f, 0.0015f, silver, 12, 4);
                        m.Box(new Vector3(0.05f, 0.01f * 0.58f, 0.056f), new Vector3(RingY, 0.002f, 0.002f), Silver);
                        m.Box(new Vector3(0.0645f, 0.01f * 0.58f, 0.0505f), new Vector3(0.002f, 0.002f, StrapThickF78), Silver);
                        // Five short tubes near the dowel alternate between the local silver
                        // material and Gold, spaced in z by RingR.
                        for (int i = 0; i < 5; i++)
                        {
                            float z = -0.04f + i * RingR;
                            m.Tube(new Vector3(-0.09f, StrapThickF78, z), new Vector3(-0.045f, StrapThickF78, z), 0.01f * 0.42f, 0.01f * 0.42f, i % 2 == 0 ? silver : Gold, 7, true);
                        }
                        m.Torus(new Vector3(0.1f, 0.014f, WandPommel), Vector3.up, 0.014f, 0.0016f, Silver, 14, 4);
                        // Four spokes at a = i × 1.57 (roughly quarter turns) run from the ring's
                        // radius of 0.014 out to 0.04. They alternate between the static Silver
                        // and the local silver.
                        for (int i = 0; i < 4; i++)
                        {
                            float a = i * 1.57f;
                            m.Tube(new Vector3(0.1f + Mathf.Cos(a) * 0.014f, 0.014f, WandPommel + Mathf.Sin(a) * 0.014f),
                                new Vector3(0.1f + Mathf.Cos(a) * 0.04f, StrapThickF78, WandPommel + Mathf.Sin(a) * 0.04f), 0.01f * 0.24f, 0.01f * 0.24f, i % 2 == 0 ? Silver : silver, 6, true);
                        }
                        m.Box(new Vector3(0f, 0.014f, -0.052f), new Vector3(RingR, 0.006f, 0.016f), Gold);
                        // A small block in the local silver material carries an upright ring and a
                        // dark stud on its +z face.
                        m.Box(new Vector3(0.11f, 0.016f, -0.04f), new Vector3(RingY, 0.026f, 0.014f), silver);
                        m.Torus(new Vector3(0.11f, 0.032f, -0.04f), Vector3.forward, 0.01f, 0.0022f, Silver, 12, 4);
                        m.Ball(new Vector3(0.11f, 0.016f, -0.0325f), 0.003f, new GearMat(new Color(0.05f, 0.04f, RingY), 0f, 0.5f, 0f, null), 6);
                        m.Tube(new Vector3(0f, 0.016f, 0f), new Vector3(0f, 0.016f, 0.0001f), 0.001f, 0.001f, Silver, 4, true);
                        m.Tube(new Vector3(RingY, 0.0125f, -0.052f), new Vector3(RingY, 0.0125f, 0.052f), 0.0035f, 0.0035f,
                            new GearMat(new Color(0.35f, 0.2f, 0.1f), 0f, 0.3f, 0f, "leather"), 8, true);
                        m.Box(new Vector3(RingY, 0.0155f, RingY), new Vector3(StrapThickF78, 0.003f, StrapThickF78), Silver);
                        // A second, rolled-up kit sits at x = WandGripTop. It is a leather
                        // cylinder of radius 0.032 along z from -0.05 to 0.05, with a black end
                        // cap at z = 0.0505. Two black straps, of radius 0.0335 so they sit just
                        // outside the roll, go around it at z = ±0.025, and each has a clasp on
                        // top.
                        var roll = new GearMat(new Color(0.42f, 0.26f, 0.14f), 0f, 0.2f, 0f, "leather");
                        m.Tube(new Vector3(WandGripTop, RingY, -0.05f), new Vector3(WandGripTop, RingY, 0.05f), 0.032f, 0.032f, roll, 16, true);
                        m.Cabochon(new Vector3(WandGripTop, RingY, 0.0505f), Vector3.forward, 0.026f, 0.026f, 0.002f, black, 14);
                        for (int i = 0; i < 2; i++)
                        {
                            float z = -0.025f + i * 0.05f;
                            m.Torus(new Vector3(WandGripTop, RingY, z), Vector3.forward, 0.0335f, 0.0032f, black, 16, 4);
                            m.Box(new Vector3(WandGripTop, 0.0635f, z), new Vector3(0.008f, 0.004f, 0.008f), silver);
                        }
                        // Five tool ends fan out from the roll's +z end. spread = (i - 2) × 0.28
                        // runs from -0.56 to 0.56 and sets both the root's x offset and the tilt.
                        // Even i get an extra bent tip.
                        for (int i = 0; i < 5; i++)
                        {
                            float spread = (i - 2) * 0.28f;
                            Vector3 root = new Vector3(WandGripTop + spread * RingY, 0.049999997f, 0.05f);
                            m.Tube(root, root + new Vector3(spread * 0.04f, WandPommel + 0.006f * (i % 2), 0.025f), 0.0016f, 0.0011f, Silver, 6, true);
                            if (i % 2 == 0)
                            {
                                m.Tube(root + new Vector3(spread * 0.04f, WandPommel, 0.025f), root + new Vector3(spread * 0.04f + 0.01f, 0.05f, 0.028f), 0.0011f, 0.0007f, Silver, 5, true);
                            }
                        }
                        // A black pouch is drawn as a full ellipsoid, with a ring in the local
                        // silver material above it at y = 0.038.
                        m.Ellipsoid(new Vector3(-0.115f, RingR, 0.07f), new Vector3(0.026f, 0f, 0f), new Vector3(0f, 0.022f, 0f), new Vector3(0f, 0f, 0.026f), black, 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                        m.Torus(new Vector3(-0.115f, 0.038f, 0.07f), Vector3.up, StrapThickF78, 0.0022f, silver, 12, 4);
                        return true;
                    }
                // A coiled rope with a trailing tail and an iron grappling hook.
                case "RopeOfClimbing":
                    {
                        var path = new List<Vector3>();
                        // coiled centerline
                        for (int i = 0; i <= 84; i++)
                        {
                            // tt advances by 2π/24 per point, so there are 24 points per turn and
                            // 85 points make 3.5 turns, ending near tt = 21.99. The radius shrinks
                            // by 0.0006 per radian, from 0.05 to about 0.0368, and the height
                            // rises by 0.0075 per turn, from 0.008 to about 0.034.
                            float tt = i * 6.2832f / 24f;
                            float cr = 0.05f - 0.0012f * tt * 0.5f;
                            path.Add(new Vector3(cr * Mathf.Cos(tt), 0.008f + 0.0075f * tt / 6.2832f * 1f, cr * Mathf.Sin(tt)));
                        }
                        // The last coil point anchors a three-point tail that runs out toward +x
                        // and drops by 0.016; the knot ball below reuses it.
                        var endP = path[path.Count - 1];
                        path.Add(endP + new Vector3(0.025f, -0.004f, RingR));
                        path.Add(endP + new Vector3(0.06f, -0.012f, RingY));
                        path.Add(endP + new Vector3(0.09f, -0.016f, 0f));
                        // two interleaved strands
                        m.Path(path, u => 0.0046f, Twine, 6, true);
                        // Two strands wind around the Twine core. Each point is pushed 0.0056 off
                        // the centreline, in the plane made by the radial direction xd and up. ang
                        // advances 1.1 rad per point and strand 1 is offset by π, so the two
                        // strands stay opposite each other. The tail points keep using the coil's
                        // tt formula for xd.
                        for (int strand = 0; strand < 2; strand++)
                        {
                            var sp = new List<Vector3>();
                            for (int i = 0; i < path.Count; i++)
                            {
                                float tt = i * 6.2832f / 24f;
                                var xd = new Vector3(Mathf.Cos(tt), 0f, Mathf.Sin(tt));
                                float ang = i * 1.1f + strand * 3.1416f;
                                sp.Add(path[i] + (xd * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang)) * 0.0056f);
                            }
                            m.Path(sp, u => 0.0034f, strand == 0 ? linen : new GearMat(new Color(0.8f, 0.72f, 0.55f), 0f, 0.1f, 0f, "weave"), 6, true);
                        }
                        // The knot ball sits exactly on the tail's last point, endP + (0.09,
                        // -0.016, 0).
                        m.Ball(endP + new Vector3(0.09f, -0.016f, 0f), 0.0095f, linen, 8);
                        // Two Twine loops at z = ±0.052 bind the coil across its width.
                        m.Torus(new Vector3(0f, RingR, 0.052f), new Vector3(0f, 0f, 1f), 0.0235f, 0.0035f, Twine, 16, 5);
                        m.Torus(new Vector3(0f, RingR, -0.052f), new Vector3(0f, 0f, 1f), 0.0235f, 0.0035f, Twine, 16, 5);
                        // The hook is a swept iron path whose radius is lerped by u, from 0.0055
                        // at the shank to 0.0012 at the point.
                        m.Path(new Vector3[] {
                            new Vector3(0.09f, RingY, 0f), new Vector3(0.1f, 0f, RingR), new Vector3(0.115f, -0.03f, RingR),
                            new Vector3(0.105f, -0.05f, 0f), new Vector3(0.09f, -0.045f, -0.012f)
                        }, u => Mathf.Lerp(0.0055f, 0.0012f, u), Iron, 7, true);
                        // An eye ring sits at the hook's first path point, and a leather band is
                        // drawn around the coil.
                        m.Torus(new Vector3(0.09f, RingY, 0f), Vector3.forward, 0.008f, 0.0025f, Iron, 12, 4);
                        m.Torus(new Vector3(0f, RingY, 0f), Vector3.right, WandPommel, 0.004f,
                            new GearMat(new Color(0.3f, 0.19f, 0.11f), 0f, 0.3f, 0f, "leather"), 20, 5);
                        return true;
                    }
                // A spyglass lying along x at height cy = 0.034. It has a leather grip at the -x
                // end, then brass draw tubes that narrow toward +x (radius 0.0155, then 0.0125),
                // then an objective section that flares from 0.0165 to 0.0225.
                case "Spyglass":
                    {
                        var brass = silver;
                        var leather = new GearMat(new Color(0.3f, 0.18f, 0.1f), 0f, 0.4f, 0f, "leather");
                        float cy = 0.034f;
                        m.Tube(new Vector3(-0.12f, cy, 0f), new Vector3(-0.05f, cy, 0f), 0.0185f, 0.0185f, leather, 16, true);
                        // Six rings step from x = -0.115 in steps of 0.0125. Their radius of 0.04
                        // × 0.47 = 0.0188 sits just outside the grip's 0.0185.
                        for (int i = 0; i < 6; i++)
                        {
                            m.Torus(new Vector3(-0.115f + i * 0.025f * 0.5f, cy, 0f), Vector3.right, 0.04f * 0.47f, 0.04f * 0.035f, brass, 16, 4);
                        }
                        m.Tube(new Vector3(-0.05f, cy, 0f), new Vector3(0.025f, cy, 0f), 0.0155f, 0.0155f, brass, 16, true);
                        m.Tube(new Vector3(0.025f, cy, 0f), new Vector3(0.085f, cy, 0f), 0.0125f, 0.0125f, brass, 16, true);
                        m.Tube(new Vector3(0.085f, cy, 0f), new Vector3(0.135f, cy, 0f), 0.0165f, 0.0225f, brass, 18, true);
                        float[] jg = { -0.05f, 0.025f, 0.085f };
                        // The Gold joint collars have radius 0.0165 + 0.002 = 0.0185 at x = -0.05,
                        // 0.0165 - 0.0007 = 0.0158 at x = 0.025, and 0.0165 - 0.0035 = 0.013 at x
                        // = 0.085. Each is slightly larger than the thinner of the two tubes
                        // meeting there.
                        for (int j = 0; j < jg.Length; j++)
                        {
                            float x = jg[j];
                            m.Torus(new Vector3(x, cy, 0f), Vector3.right, 0.0165f - (x > 0.05f ? 0.0035f : x > 0f ? 0.0007f : -0.002f), 0.0022f, Gold, 16, 5);
                        }
                        // A Gold rim and a Glass lens close the wide objective end at x = 0.135.
                        m.Torus(new Vector3(0.135f, cy, 0f), Vector3.right, 0.0225f, 0.003f, Gold, 18, 5);
                        m.Cabochon(new Vector3(0.1345f, cy, 0f), Vector3.right, 0.0205f, 0.0205f, 0.0025f, Glass, 16);
                        // The eyepiece tapers from 0.0185 down to 0.0105, with a Gold rim and a
                        // Glass lens facing -x.
                        m.Tube(new Vector3(-0.12f, cy, 0f), new Vector3(-0.128f, cy, 0f), 0.0185f, 0.0105f, brass, 14, true);
                        m.Torus(new Vector3(-0.128f, cy, 0f), Vector3.right, 0.0105f, 0.0022f, Gold, 14, 5);
                        m.Cabochon(new Vector3(-0.1285f, cy, 0f), Vector3.left, 0.0085f, 0.0085f, 0.0018f, Glass, 12);
                        // A small Gold eyelet sits on top of the grip at cy + 0.0185 and anchors
                        // the strap path below.
                        m.Torus(new Vector3(-0.08f, cy + 0.0185f, 0f), Vector3.forward, 0.004f, 0.0012f, Gold, 10, 4);
                        // A second leather sleeve of radius 0.0196 covers the grip. Ten dark
                        // grooves of radius 0.0199 run from x = -0.114 in 0.0062 steps to about
                        // -0.058.
                        m.Tube(new Vector3(-0.118f, cy, 0f), new Vector3(-0.056f, cy, 0f), 0.04f * 0.49f, 0.04f * 0.49f, leather, 16, true);
                        for (int i = 0; i < 10; i++)
                        {
                            m.Torus(new Vector3(-0.114f + i * 0.04f * 0.155f, cy, 0), Vector3.right, 0.0199f, 0.0009f,
                                new GearMat(new Color(0.15f, 0.08f, 0.04f), 0f, 0.5f, 0f, null), 14, 4);
                        }
                        float[] ch = { -0.03f, 0.055f, 0.11f };
                        // The nested ternary sets the blue band radii: 0.0165 at x = -0.03, 0.0135
                        // at x = 0.055 and 0.0215 at x = 0.11. Each sits just outside the tube
                        // beneath it; the flared tube's radius at x = 0.11 is about 0.0195.
                        for (int i = 0; i < ch.Length; i++)
                        {
                            float x = ch[i];
                            m.Torus(new Vector3(x, cy, 0f), Vector3.right, 0.0215f - (x < 0f ? 0.005f : x < 0.1f ? 0.008f : 0f), 0.0026f, new GearMat(new Color(0.1f, 0.35f, 0.55f), 0.2f, 0.7f, 0f, null), 16, 5);
                        }
                        // A GearMat.Shine highlight sits just in front of the objective lens.
                        m.Cabochon(new Vector3(0.136f, cy, 0f), Vector3.right, StrapThickF78, StrapThickF78, 0.0016f, GearMat.Shine(new Color(0.7f, 0.9f, 1f), 1.2f), 12);
                        // The strap loops from the eyelet down below the barrel and back up to cy
                        // + 0.0155 at x = -0.02, the top surface of the first draw tube.
                        m.Path(new Vector3[] { new Vector3(-0.08f, cy + 0.0185f, 0f), new Vector3(-0.07f, cy - RingY, RingY), new Vector3(-0.03f, cy - 0.034f, RingY), new Vector3(-0.02f, cy + 0.0155f, 0f) },
                            u => 0.0018f, leather, 6, true);
                        // A lens hood of radius 0.0245 extends the objective to x = 0.152, closed
                        // by a leather cap.
                        m.Tube(new Vector3(0.138f, cy, 0f), new Vector3(0.152f, cy, 0f), 0.0245f, 0.0245f, brass, 18, true);
                        m.Cabochon(new Vector3(0.1525f, cy, 0f), Vector3.right, 0.0245f, 0.0245f, 0.0025f, leather, 18);
                        return true;
                    }
                // Any other id returns false without adding geometry; every handled case returns
                // true.
                default:
                    return false;
            }
        }

    }
}
