/*
 * Builds procedural meshes for ingredient parts: a serrated flat tooth, beaks through BeakBuild,
 * creature scales made of shield-shaped plates, and fur strands. The two id switches return true
 * when they build a part and false for any other id, so a caller can try them in turn. Each scale
 * case fills a ScaleSt and hands it to ShieldRoof. ShieldRoof copies its fields into static
 * GearMesh.Shield* settings and s_slope, lays plates from a layout table, runs the decor callback
 * inside the lead plate's frame, then restores fixed defaults. Because those settings are shared
 * statics, one ShieldRoof call must finish before another plate is built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace {
public static partial class FefPotionModels {
    /// <summary>
    /// Layers three pieces onto m: the full serrated outline in enamel, a root-colored plate over
    /// only the part behind x = 0, and a thin seam tube along the top. L sets the reach of the tip
    /// along +X, W the half-width, and serr the number of serration segments per side. With serr
    /// below 2 both loops are skipped and the outline becomes a plain wedge to the tip.
    /// </summary>
    private static void FlatTooth(GearMesh m, float L, float W, Color enamel, Color root, int serr) {
        // shark tooth node 12: wedge footprint running (-W*0.9,-W*0.8) ->
        // (-W*0.35,-W*1.1) -> (0,-W*1) -> serrated outer edge with tiny
        // teeth -> (0,+W*1) -> (-W*0.35,W*1.1) -> (-W*0.9,W*0.8) -> close.
        var pts = new List<Vector2> {
            new Vector2(-W * 0.9f, -W * 0.8f), new Vector2(-W * 0.35f, -W * 1.1f), new Vector2(0f, -W * 1f) };
        for (int k = 1; k < serr; k++) {
            float t = (float)k / serr;
            // Walks the lower edge from the root toward the tip. For serr = 8, k = 1 gives t =
            // 0.125, x = 0.121 L and z = -0.875 W minus 0.0032. Odd k stick out by 0.0032 and even
            // k sit on the straight edge, forming the small teeth.
            pts.Add(new Vector2(L * t * 0.97f, -W * 1f * (1f - t) + ((k % 2 == 0) ? 0f : -0.0032f)));
        }
        // The serration x is scaled by 0.97, so even the last point (k = serr - 1) stays short of
        // the tip at L; for serr = 8 it sits at 0.849 L.
        pts.Add(new Vector2(L, 0f));
        // Mirrors the lower edge in reverse order, keeping the outline one continuous loop back to
        // the root.
        for (int k = serr - 1; k >= 1; k--) {
            float t = (float)k / serr;
            pts.Add(new Vector2(L * t * 0.97f, W * 1f * (1f - t) + ((k % 2 == 0) ? 0f : 0.0032f)));
        }
        pts.Add(new Vector2(0f, W * 1f));
        pts.Add(new Vector2(-W * 0.35f, W * 1.1f));
        pts.Add(new Vector2(-W * 0.9f, W * 0.8f));
        PlateXZ(m, pts, 0.0045f, 0.009f, new GearMat(enamel, 0f, 0.8f, 0f, null), true);

        // Reuses the outline's six non-serrated points, so this patch covers only x from -0.9 W to
        // 0.
        var core = new List<Vector2> {
            new Vector2(-W * 0.9f, -W * 0.8f), new Vector2(-W * 0.35f, -W * 1.1f), new Vector2(0f, -W * 1f),
            new Vector2(0f, W * 1f), new Vector2(-W * 0.35f, W * 1.1f), new Vector2(-W * 0.9f, W * 0.8f) };
        // Uses 0.0048 and 0.0096, each a little larger than the enamel call's 0.0045 and 0.009,
        // for the root patch over the same region.
        PlateXZ(m, core, 0.0048f, 0.0096f, new GearMat(root, 0f, 0.4f, 0f, null), true);

        // enamel-root seam strip recessed in the dorsal groove
        var seam = new List<Vector3>();
        for (int i = 0; i <= 6; i++) {
            // Seven points from 0.05 L to 0.75 L on the center line. For the SharkTooth L of 0.075
            // that is x from 0.00375 to 0.05625, at height 0.0095.
            seam.Add(new Vector3(L * 0.05f + L * 0.7f * i / 6, 0.0095f, 0f));
        }
        // Constant radius 0.0011; the color lies 35% of the way from enamel toward root.
        m.Path(seam, u => 0.0011f, new GearMat(Color.Lerp(enamel, root, 0.35f), 0f, 0.5f, 0f, null), 4, true, 1f);
    }

    /// <summary>
    /// Builds three beak kinds and the shark tooth; any other id returns false without touching m.
    /// </summary>
    private static bool PotionPartsFix10f(GearMesh m, string id) {
        switch (id) {
            case "KrakenBeak":
                BeakBuild(m, 0.13f, 0.06f, 0.05f, 0.005f, Cc(0.50f, 0.38f, 0.30f),
                    Cc(0.34f, 0.25f, 0.19f), Cc(0.07f, 0.055f, 0.05f), Cc(0.50f, 0.40f, 0.32f), false);
                return true;
            case "OwlbearBeak":
                BeakBuild(m, 0.10f, 0.05f, 0.04f, 0.004f, Cc(0.50f, 0.38f, 0.20f),
                    Cc(0.78f, 0.62f, 0.30f), Cc(0.22f, 0.15f, 0.08f), Cc(0.92f, 0.80f, 0.50f), true);
                return true;
            case "CockatriceBeak":
                BeakBuild(m, 0.075f, 0.036f, 0.03f, 0.003f, Cc(0.38f, 0.33f, 0.25f),
                    Cc(0.62f, 0.55f, 0.30f), Cc(0.28f, 0.22f, 0.15f), Cc(0.85f, 0.78f, 0.50f), true);
                return true;
            case "SharkTooth":
                // Length 0.075, half-width 0.026 and 8 serration segments, giving seven serration
                // points on each side.
                FlatTooth(m, 0.075f, 0.026f, Cc(0.97f, 0.96f, 0.92f), Cc(0.62f, 0.56f, 0.45f), 8);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Handles eight scale ids in seven cases and returns false for others. Each case sets an
    /// initializer and then reassigns fields; the later assignment wins, so a change must go to the
    /// last assignment of a field.
    /// </summary>
    private static bool PotionPartsFix2(GearMesh m, string id) {
        switch (id) {
            case "KoboldScale": {
                GearMat body = Matte(0.4f, 0.2f, 0.12f, 0.45f);
                GearMat ridge = Matte(0.58f, 0.34f, 0.2f, 0.45f);
                GearMat under = Matte(0.26f, 0.12f, 0.07f, 0.5f);
                GearMat grit = Matte(0.4f, 0.34f, 0.26f, 0.1f);
                var st = new ScaleSt {
                    L = 0.058f, W = 0.034f, T = 0.0042f, P = 1.3f, U0 = 0.34f, Keel = 0.45f, Dome = 1.1f,
                    Arcs = 0, Mat = body, Ridge = ridge, Under = under };
                // Replaces the initializer's P of 1.3; every field set below overrides its
                // initializer value the same way.
                st.P = TalismanS_Worn;
                st.U0 = 0.5f;
                st.L = 0.062f;
                st.W = 0.048f;
                st.Keel = 0.9f;
                st.NoRod = true;
                st.RootW = 0.7f;
                st.Rings = 3f;
                st.RingAmp = 0.07f;
                st.Knob = 0.14f;
                st.Chip = 0.18f;
                st.RootMat = Matte(0.17f, 0.08f, 0.05f, 0f);
                st.TipMat = Matte(0.45f, 0.28f, 0.17f, 0f);
                st.AltMat = Matte(0.46f, 0.25f, 0.14f, 0f);
                st.Mat = Matte(0.38f, 0.19f, 0.11f, 0f);
                st.TipT = 0.4f;
                st.Patch = 0.66f;
                st.PatchF = 2.2f;
                st.Rim = 0.35f;
                st.Slope = 0.14f;
                st.Id = id;
                // The lambda captures m and st and runs only from ScaleScatterBuild while the lead
                // plate's transform is pushed, so its geometry is placed relative to that plate.
                ShieldRoof(m, st, () => KoboldScaleDecor(m, st, grit));
                return true;
            }
            case "LizardfolkScale": {
                GearMat body = Matte(0.3f, 0.42f, 0.22f, 0.5f);
                GearMat ridge = Matte(0.52f, 0.62f, 0.3f, 0.45f);
                GearMat under = Matte(0.12f, 0.18f, 0.09f, 0.55f);
                GearMat belly = Matte(0.7f, 0.72f, 0.42f, 0.4f);
                var st = new ScaleSt {
                    L = 0.085f, W = 0.05f, T = 0.0052f, P = 1.65f, U0 = 0.38f, Keel = 1.25f, Dome = 0.8f,
                    Arcs = 0, Mat = body, Ridge = ridge, Under = under };
                st.NoRod = true;
                st.Keel = 1.7f;
                st.RootW = 0.75f;
                st.Knob = 0.05f;
                st.Chip = 0.12f;
                st.Rings = 0f;
                st.RootMat = Matte(0.1f, 0.15f, 0.07f, 0f);
                st.TipMat = Matte(0.38f, 0.46f, 0.21f, 0f);
                st.AltMat = Matte(0.5f, 0.54f, 0.3f, 0f);
                st.Mat = Matte(0.26f, 0.38f, 0.18f, 0f);
                st.Flat = true;
                st.P = 3.2f;
                st.U0 = 0.62f;
                st.Dome = 0.12f;
                st.Keel = 2.6f;
                st.T = 0.0072f;
                st.TipT = 0.78f;
                st.Slope = 0.04f;
                st.Rings = 0f;
                st.Chip = 0.1f;
                st.Knob = 0.04f;
                st.Patch = 0.64f;
                st.PatchF = 1.8f;
                st.Rim = 0.2f;
                st.Id = id;
                ShieldRoof(m, st, () => LizardfolkScaleDecor(m, st, belly));
                return true;
            }
            case "MerfolkScale": {
                GearMat body = new GearMat(new Color(0.2f, 0.58f, 0.58f), 0.5f, 0.85f, 0.05f, null);
                GearMat ridge = GearMat.Metal_(GearMat.Silver, 0.8f);
                GearMat under = new GearMat(new Color(0.08f, 0.3f, 0.34f), 0.4f, 0.8f, 0f, null);
                var st = new ScaleSt {
                    L = 0.07f, W = 0.07f, T = 0.0036f, P = 2.9f, U0 = 0.28f, Keel = 0f, Dome = 1.3f,
                    Arcs = 2, Radials = 13, Mat = body, Ridge = ridge, Under = under };
                st.P = 2.3f;
                st.U0 = 0.62f;
                st.Arcs = 0;
                st.RootW = 0.38f;
                st.Rings = 9f;
                st.RingAmp = 0.05f;
                st.Chip = 0.6f;
                st.T = 0.0026f;
                st.Dome = 0.7f;
                st.Knob = 0f;
                st.RootMat = new GearMat(new Color(0.06f, 0.24f, 0.28f), 0f, 0.3f, 0f, null);
                st.TipMat = new GearMat(new Color(0.6f, 0.78f, 0.74f), 0f, 0.4f, 0f, null);
                st.AltMat = new GearMat(new Color(0.55f, 0.8f, 0.78f), 0f, 0.45f, 0f, null);
                st.Mat = new GearMat(new Color(0.16f, 0.5f, 0.52f), 0f, 0.35f, 0f, null);
                // This Mat, and the RootMat, TipMat, AltMat and Ridge below, supersede the values
                // just above; only the last ones reach ShieldRoof.
                st.Mat = new GearMat(new Color(0.07f, 0.3f, 0.34f), 0f, 0.1f, 0f, null);
                st.RootMat = new GearMat(new Color(0.03f, 0.15f, 0.2f), 0f, 0.1f, 0f, null);
                st.TipMat = new GearMat(new Color(0.34f, 0.56f, 0.55f), 0f, 0.1f, 0f, null);
                st.AltMat = new GearMat(new Color(0.38f, 0.62f, 0.6f), 0f, 0.1f, 0f, null);
                st.Ridge = new GearMat(new Color(0.5f, 0.72f, 0.7f), 0f, 0.1f, 0f, null);
                st.Flat = true;
                st.T = 0.0013f;
                st.TipT = 1f;
                st.Dome = 0.12f;
                st.Slope = 0.025f;
                st.Chip = 0.15f;
                st.P = 2f;
                st.U0 = 0.55f;
                st.RootW = 0.3f;
                st.Rings = 6f;
                st.RingAmp = 0.02f;
                st.Radials = 9;
                st.Rim = 0.5f;
                st.Id = id;
                ShieldRoof(m, st, () => MerfolkScaleDecor(m, st));
                return true;
            }
            case "PseudodragonScale": {
                GearMat body = new GearMat(new Color(0.6f, 0.26f, 0.12f), 0f, 0.3f, 0f, null);
                GearMat ridge = new GearMat(new Color(0.85f, 0.55f, 0.28f), 0f, 0.3f, 0f, null);
                GearMat under = new GearMat(new Color(0.28f, 0.1f, 0.05f), 0f, 0.3f, 0f, null);
                var st = new ScaleSt {
                    L = 0.04f, W = 0.03f, T = 0.0034f, P = 1.7f, U0 = 0.36f, Keel = 0.55f, Dome = 1f,
                    Arcs = 2, Mat = body, Ridge = ridge, Under = under };
                st.L = 0.052f;
                st.W = 0.04f;
                st.Mat = new GearMat(new Color(0.46f, 0.2f, 0.09f), 0f, 0.2f, 0f, null);
                st.Arcs = 0;
                st.NoRod = true;
                st.RootW = 0.8f;
                st.Rings = 3f;
                st.RingAmp = 0.08f;
                st.Knob = 0.06f;
                st.Chip = 0.15f;
                st.Keel = 0.9f;
                st.RootMat = new GearMat(new Color(0.2f, 0.07f, 0.04f), 0f, 0.15f, 0f, null);
                st.TipMat = new GearMat(new Color(0.62f, 0.36f, 0.18f), 0f, 0.15f, 0f, null);
                st.AltMat = new GearMat(new Color(0.6f, 0.32f, 0.15f), 0f, 0.2f, 0f, null);
                st.Mat = new GearMat(new Color(0.3f, 0.12f, 0.05f), 0f, 0.1f, 0f, null);
                st.RootMat = new GearMat(new Color(0.12f, 0.04f, 0.02f), 0f, 0.1f, 0f, null);
                st.TipMat = new GearMat(new Color(0.45f, 0.24f, 0.1f), 0f, 0.1f, 0f, null);
                st.AltMat = new GearMat(new Color(0.42f, 0.2f, 0.08f), 0f, 0.1f, 0f, null);
                st.Ridge = new GearMat(new Color(0.6f, 0.36f, 0.16f), 0f, 0.1f, 0f, null);
                st.TipT = 0.3f;
                st.Slope = 0.1f;
                st.P = 1.5f;
                st.Patch = 0f;
                st.Id = id;
                // A null decor leaves only the plates; ScaleScatterBuild checks for null before
                // calling it.
                ShieldRoof(m, st, null);
                return true;
            }
            case "PitFiendScale": {
                GearMat body = Matte(0.52f, 0.08f, 0.05f, 0.5f);
                GearMat ridge = Matte(0.7f, 0.2f, 0.1f, 0.5f);
                GearMat under = Matte(0.2f, 0.03f, 0.02f, 0.5f);
                GearMat sul = Matte(0.86f, 0.78f, 0.24f, 0.15f);
                var st = new ScaleSt {
                    L = 0.15f, W = 0.09f, T = 0.0105f, P = 1.4f, U0 = 0.36f, Keel = 0.7f, Dome = 1.2f,
                    Hook = 0.018f, Arcs = 0, Mat = body, Ridge = ridge, Under = under };
                st.NoRod = true;
                st.Keel = 1.3f;
                st.RootW = 0.55f;
                st.Knob = 0.15f;
                st.Chip = 0.35f;
                st.Rings = 0f;
                st.RootMat = Matte(0.1f, 0.015f, 0.01f, 0f);
                st.TipMat = Matte(0.5f, 0.1f, 0.05f, 0f);
                st.AltMat = Matte(0.58f, 0.13f, 0.04f, 0f);
                st.Mat = Matte(0.4f, 0.06f, 0.04f, 0f);
                st.TipT = 0.35f;
                st.Slope = 0.1f;
                st.Patch = 0.62f;
                st.PatchF = 2f;
                st.Id = id;
                ShieldRoof(m, st, () => PitFiendScaleDecor(m, st, sul));
                return true;
            }
            case "TarrasqueScale": {
                GearMat body = Matte(0.24f, 0.28f, 0.18f, 0.5f);
                GearMat ridge = Matte(0.4f, 0.42f, 0.28f, 0.5f);
                GearMat under = Matte(0.08f, 0.1f, 0.06f, 0.5f);
                GearMat horn = Matte(0.52f, 0.47f, 0.34f, 0.4f);
                var st = new ScaleSt {
                    L = 0.16f, W = 0.11f, T = 0.015f, P = 2f, U0 = 0.4f, Keel = 0.5f, Dome = 1.2f,
                    Arcs = 0, Mat = body, Ridge = ridge, Under = under };
                st.L = 0.13f;
                st.W = 0.11f;
                st.T = 0.026f;
                st.P = 2.2f;
                st.U0 = 0.45f;
                st.NoRod = true;
                st.RootW = 0.9f;
                st.Knob = 0.17f;
                st.Rings = 2f;
                st.RingAmp = 0.06f;
                st.Chip = 0.4f;
                st.Keel = 0.8f;
                st.RootMat = Matte(0.07f, 0.09f, 0.05f, 0f);
                st.TipMat = Matte(0.3f, 0.32f, 0.2f, 0f);
                st.AltMat = Matte(0.28f, 0.31f, 0.18f, 0f);
                st.Mat = Matte(0.2f, 0.25f, 0.15f, 0f);
                st.TipT = 0.6f;
                st.Slope = 0.1f;
                st.Patch = 0.6f;
                st.PatchF = 2.4f;
                st.Id = id;
                ShieldRoof(m, st, () => TarrasqueScaleDecor(m, st, horn));
                return true;
            }
            case "RedDragonScale":
            case "WhiteDragonScale": {
                // Both dragon ids share this block, and red picks the color set. Each branch below
                // builds a whole new ScaleSt; the red one keeps the outer ridge material while the
                // white one defines its own.
                bool red = id == "RedDragonScale";
                GearMat body = red ? new GearMat(new Color(0.34f, 0.035f, 0.035f), 0f, 0.3f, 0f, null)
                                   : new GearMat(new Color(0.46f, 0.58f, 0.74f), 0f, 0.3f, 0f, null);
                GearMat ridge = red ? new GearMat(new Color(0.7f, 0.2f, 0.09f), 0f, 0.3f, 0f, null)
                                    : new GearMat(new Color(0.72f, 0.82f, 0.94f), 0f, 0.3f, 0f, null);
                GearMat under = red ? new GearMat(new Color(0.12f, 0.02f, 0.02f), 0f, 0.3f, 0f, null)
                                    : new GearMat(new Color(0.22f, 0.3f, 0.45f), 0f, 0.3f, 0f, null);
                var st = new ScaleSt {
                    L = 0.06f, W = 0.046f, T = 0.0048f, P = 1.8f, U0 = 0.36f, Keel = 1.3f, Dome = 1f,
                    Arcs = 2, Mat = body, Ridge = ridge, Under = under };
                if (red) {
                    st = new ScaleSt {
                        L = 0.07f, W = 0.07f, T = 0.0085f, P = 1.75f, U0 = 0.42f, Keel = 1.7f, Dome = 0.55f,
                        Arcs = 0, NoRod = true, RootW = 0.86f, Rings = 6f, RingAmp = 0.09f, Knob = 0.07f, Chip = 0.3f,
                        Mat = Matte(0.27f, 0.035f, 0.03f, 0f),
                        Ridge = ridge,
                        Under = Matte(0.08f, 0.015f, 0.015f, 0f),
                        RootMat = Matte(0.07f, 0.02f, 0.018f, 0f),
                        TipMat = Matte(0.33f, 0.12f, 0.07f, 0f),
                        AltMat = Matte(0.52f, 0.15f, 0.07f, 0f) };
                }
                if (!red) {
                    st = new ScaleSt {
                        L = 0.065f, W = 0.066f, T = 0.0058f, P = 1.9f, U0 = 0.46f, Keel = 1.5f, Dome = 0.6f,
                        Arcs = 0, NoRod = true, RootW = 0.8f, Rings = 5f, RingAmp = 0.08f, Knob = 0.08f, Chip = 0.35f,
                        Mat = Matte(0.84f, 0.87f, 0.9f, 0f),
                        Ridge = new GearMat(new Color(0.96f, 0.975f, 1f), 0f, 0.3f, 0f, null),
                        Under = Matte(0.52f, 0.56f, 0.63f, 0f),
                        RootMat = Matte(0.58f, 0.63f, 0.71f, 0f),
                        TipMat = Matte(0.94f, 0.955f, 0.975f, 0.1f),
                        AltMat = Matte(0.92f, 0.94f, 0.97f, 0.1f) };
                }
                st.TipT = 0.5f;
                st.Rim = 0.4f;
                st.Id = id;
                // Apart makes ShieldRoof use the ring layout, register the id through
                // MarkIntentional and skip the tightening loop, so the plates stay at fit 1.
                st.Apart = true;
                ShieldRoof(m, st, () => DragonScaleDecor(m, st, red));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the plate's top height at local (x, z), or 0 off the footprint. x is centered: x =
    /// -len/2 maps to t = 0, x = 0 to t = 0.5 and x = len/2 to t = 1. z is divided by the
    /// half-width at that t, putting the side edge at plus or minus 1.
    /// </summary>
    private static float ShieldY(float x, float z, float len, float wid, float thick) {
        float t = Mathf.Clamp01(x / len + 0.5f);
        float hw = GearMesh.ShieldHw(t, wid);
        // Guards the division by hw and treats points beyond the side edge as floor level.
        if (hw < 1e-05f || Mathf.Abs(z) > hw) {
            return 0f;
        }
        // Doubles thick before the call and reads s_slope, so the result depends on the last
        // values ShieldRoof set.
        return GearMesh.ShieldTopY(t, z / hw, len, wid, thick * 2f, s_slope, 0.0006f);
    }

    // five plates spaced round a ring, each slightly off its even 72 degree step
    private static float[][] BuildScaleRing() {
        // Returns rows in the same seven-column layout ScaleScatterBuild reads. Angles come out as
        // 0, 78, 139, 223 and 282 degrees at radius 1.12; x is later multiplied by len and z by
        // wid.
        float radius = 1.12f;
        float[] jitter = new float[] { 0f, 6f, -5f, 7f, -6f };
        float[][] ring = new float[5][];
        for (int i = 0; i < 5; i++) {
            float deg = 72f * i + jitter[i];
            float rad = deg * Mathf.Deg2Rad;
            // (cos, -sin) is where a Unity Y rotation of deg sends +X, and deg is also stored as
            // yaw, so each plate's length axis points away from the center when len equals wid.
            // Pitch, roll and lift stay 0. The scale column comes from ScaleScatter row i, which
            // must have at least five rows.
            ring[i] = new float[] { radius * Mathf.Cos(rad), -radius * Mathf.Sin(rad), deg, 0f, 0f, 0f, ScaleScatter[i][6] };
        }
        return ring;
    }

    /// <summary>
    /// The Shield* statics must be set before any ShieldPlate call, and the reset at the end puts
    /// fixed defaults back so the next part does not inherit this scale's shape. A zero TipT, Slope
    /// or RootW falls back to 0.22, 0.12 or 0.62.
    /// </summary>
    private static void ShieldRoof(GearMesh m, ScaleSt st, Action decor) {
        GearMesh.ShieldP = st.P;
        GearMesh.ShieldU0 = st.U0;
        GearMesh.ShieldKeel = st.Keel;
        GearMesh.ShieldDome = st.Dome;
        // Flat scales get bulge 0 and floor 0.7 instead of 0.16 and 0.3.
        GearMesh.ShieldBulge = st.Flat ? 0f : 0.16f;
        GearMesh.ShieldFloor = st.Flat ? 0.7f : 0.3f;
        GearMesh.ShieldTipT = st.TipT > 0f ? st.TipT : 0.22f;
        s_slope = st.Slope > 0f ? st.Slope : 0.12f;
        GearMesh.ShieldRootW = st.RootW > 0f ? st.RootW : 0.62f;
        GearMesh.ShieldRings = st.Rings;
        GearMesh.ShieldRingAmp = st.RingAmp;
        GearMesh.ShieldKnob = st.Knob;
        GearMesh.ShieldChip = st.Chip;
        GearMesh.ShieldSeed = 0f;
        // Shared by the probe and final builds, so both use the same texture material.
        GearMat tm = ScaleTexMat(st, 0.1f);
        float len = st.L;
        float wid = st.W;
        // Doubled T is the thickness passed to the plates, lift and hook; ShieldY doubles its own
        // argument again.
        float thick = st.T * 2f;
        float fit = 1f;
        if (st.Apart) {
            GearMesh.MarkIntentional(st.Id, new string[] { "ShieldPlate" });
        }
        // pull the scattered plates closer until none floats free
        for (int tries = 0; !st.Apart && tries < 14; tries++) {
            GearMesh probe = new GearMesh();
            ScaleScatterBuild(probe, st, tm, len, wid, thick, fit, null, true, ScaleScatter);
            string why;
            // Each try rebuilds a coarse probe mesh (36 by 14 segments, no decor); finding no
            // floaters ends the search at the current fit.
            if (probe.Floaters(1f, 1f, out why).Count == 0) {
                break;
            }
            // Each failure shrinks spacing by 12%. If all 14 tries fail, fit is 0.88^14, about
            // 0.167, and the final build uses that without another check.
            fit *= 0.88f;
        }
        // The final build runs at full resolution with decor: Apart builds use the ring, others
        // the scatter table at the tightened fit.
        ScaleScatterBuild(m, st, tm, len, wid, thick, fit, decor, false, st.Apart ? ScaleRing : ScaleScatter);
        // Reset values match ShieldRoof's fallbacks for TipT, slope and RootW, while P, U0, Keel,
        // Dome, Bulge and Floor return to fixed values independent of st.
        GearMesh.ShieldRootW = 0.62f;
        GearMesh.ShieldRings = 0f;
        GearMesh.ShieldRingAmp = 0f;
        GearMesh.ShieldKnob = 0f;
        GearMesh.ShieldChip = 0f;
        GearMesh.ShieldTipT = 0.22f;
        s_slope = 0.12f;
        GearMesh.ShieldP = 2.3f;
        GearMesh.ShieldU0 = 0.4f;
        GearMesh.ShieldKeel = 0f;
        GearMesh.ShieldDome = 1f;
        GearMesh.ShieldBulge = 0.03f;
        GearMesh.ShieldFloor = 0.16f;
    }

    // lay rows: x, z, yaw, pitch, roll, lift, scale
    private static void ScaleScatterBuild(GearMesh m, ScaleSt st, GearMat tm, float len, float wid, float thick, float fit, Action decor, bool coarse, float[][] lay) {
        // Row 0 is the lead plate: it gets seed 0, the finest mesh, the decor and the hook. Other
        // rows use their index as seed.
        for (int i = 0; i < lay.Length; i++) {
            float[] row = lay[i];
            bool lead = i == 0;
            float scale = row[6];
            GearMesh.ShieldSeed = lead ? 0f : i;
            float lift = row[5] * thick;
            // x is spread by len and z by wid, both times fit, while lift only scales with thick.
            // Euler takes pitch, yaw and roll from columns 3, 2 and 4. The scale keeps Y at 1, so
            // plate thickness is not scaled.
            m.Push(new Vector3(row[0] * len * fit, lift, row[1] * wid * fit), Quaternion.Euler(row[3], row[2], row[4]), new Vector3(scale, 1f, scale));
            // Odd non-lead rows pass true for the flag argument. Segment counts are 36 by 14 for
            // probes, 80 by 30 for the lead and 48 by 20 for the rest.
            m.ShieldPlate(len, wid, thick, s_slope, 0.0006f, tm, !lead && (i & 1) == 1, coarse ? 36 : lead ? 80 : 48, coarse ? 14 : lead ? 30 : 20);
            // Decor runs between Push and Pop, so it lands in the lead plate's frame and scale.
            if (lead && decor != null) {
                decor();
            }
            if (lead && st.Hook > 0f) {
                ShieldHook(m, st, thick);
            }
            m.Pop();
            // Reset after each plate so a non-lead seed never carries past the loop.
            GearMesh.ShieldSeed = 0f;
        }
    }

    /// <summary>
    /// Adds a tapered spur from the lead plate's top surface. It starts at t = 0.72, which is x =
    /// 0.22 L, and runs 0.3 L toward +X to x = 0.52 L, just past the plate's tip at 0.5 L.
    /// </summary>
    private static void ShieldHook(GearMesh m, ScaleSt st, float thick) {
        float len = st.L;
        float wid = st.W;
        var pts = new List<Vector3>();
        Vector3 start = new Vector3((0.72f - 0.5f) * len, GearMesh.ShieldTopY(0.72f, 0f, len, wid, thick, s_slope, 0.0006f), 0f);
        for (int i = 0; i <= 10; i++) {
            float t = i / 10f;
            // Rises quadratically to Hook at the end, while the thick * 0.2 term lifts the start
            // above the surface and fades to 0. For PitFiendScale thick is 0.021 and Hook 0.018,
            // so the spur starts 0.0042 up and ends 0.018 above the start height.
            pts.Add(new Vector3(start.x + t * 0.3f * len, start.y + st.Hook * Mathf.Pow(t, 2f) + thick * 0.2f * (1f - t), 0f));
        }
        // Radius tapers from 0.45 to 0.03 of thick along the path, in st.Mat, the plate body's
        // material.
        m.Path(pts, uu => Mathf.Lerp(thick * 0.45f, thick * 0.03f, uu), st.Mat, 6, true, 1f);
    }

    /// <summary>
    /// Lays five points from root along dir. The t squared terms curl the strand outward and drop
    /// it by droop, and a sine across s1, whose amplitude grows with t, adds the wave.
    /// </summary>
    private static void FurStrand(GearMesh m, Vector3 root, Vector3 dir, Vector3 s1, float len, float r, GearMat mat, float droop, float wave, float ph, Vector3 outward) {
        var pts = new List<Vector3>();
        for (int i = 0; i <= 4; i++) {
            float t = i / 4f;
            Vector3 p = root + dir * (len * t) + outward * (len * 0.25f * t * t) + s1 * (Mathf.Sin(ph + t * 4.2f) * wave * len * t) - Vector3.up * (droop * len * t * t);
            // Lifts any point below 0.0016 back up, so a drooping strand rests on the floor
            // instead of passing under it.
            if (p.y < 0.0016f) {
                p.y = 0.0016f;
            }
            pts.Add(p);
        }
        // Radius goes from r at the root to 0.12 r at the end.
        m.Path(pts, u => Mathf.Lerp(r, r * 0.12f, Mathf.Pow(u, 0.85f)), mat, 4, true, 1f);
    }

    /// <summary>
    /// Spreads n strands around dir in a cross-section frame built from side and lift. Each strand
    /// reads Hs at seed + i*5 through seed + i*5 + 4 for angle, radial distance, a length factor of
    /// 0.62 + 0.5 times the value, sideways tilt and wave scale.
    /// </summary>
    private static void FurLock(GearMesh m, Vector3 root, Vector3 dir, float len, float r, GearMat mat, GearMat? alt, int n, float spread, int seed, float droop, float wave) {
        dir = dir.normalized;
        Vector3 side = Vector3.Cross(dir, Vector3.up);
        // When dir is almost vertical its cross product with up nearly vanishes, so a fixed side
        // axis is used instead.
        if (side.sqrMagnitude < 0.0001f) {
            side = Vector3.right;
        }
        side.Normalize();
        Vector3 lift = Vector3.Cross(dir, side).normalized;
        for (int i = 0; i < n; i++) {
            float ang = Hs(seed + i * 5) * 6.2832f;
            float rad = Mathf.Sqrt(Hs(seed + i * 5 + 1));
            float strandLen = len * (0.62f + 0.5f * Hs(seed + i * 5 + 2));
            Vector3 off = (side * Mathf.Cos(ang) + lift * Mathf.Sin(ang)) * rad;
            Vector3 strandDir = (dir + off * 0.22f + side * ((Hs(seed + i * 5 + 3) - 0.5f) * 0.3f)).normalized;
            // Every third strand (i = 0, 3, 6 and on) uses alt when given. Roots are scattered by
            // off * spread * 0.45, and off * 0.5 is the outward bend passed to FurStrand.
            FurStrand(m, root + off * spread * 0.45f, strandDir, side, strandLen, r,
                i % 3 == 0 && alt.HasValue ? alt.Value : mat, droop, wave * (0.5f + Hs(seed + i * 5 + 4)), Hs(seed + i) * 6.28f, off * 0.5f);
        }
    }
}
}
