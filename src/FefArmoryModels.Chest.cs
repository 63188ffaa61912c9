/*
 * Builds the chest-slot armour meshes for one armour set and attaches each to a bone of the body
 * `b` through `Put`. `Chest` sets the shared static flags `s_piece`, `s_vb` and `s_vbKeep`, then
 * hands a normalised id to `ChestBuild`. `ChestBuild` takes bone positions from `b.P` and, scaled
 * by `b.K`, lays the torso lofts for the set. It then builds sleeves and arm pieces for each side,
 * followed by the set-specific studs, bevor, pauldrons and shoulder mail. It ends with the
 * neckline trim and `ChestDetail`. `PlateKeel` supplies the per-angle bulge that the breastplate
 * lofts add to their surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Chest sculpts: the cuirass and its padding by set, the arm pieces, the studs of the
    /// StuddedLeather set, the bevor, the pauldrons and the mail caps over the shoulders.
    /// </summary>
    public static partial class FefArmoryModels
    {
        // ---- the cuirass ----------------------------------------------------------------
        /// <summary>Keel bulge of the cuirass: a bow along the torso that fades in above the
        /// waist and out toward the chest, narrowing to nothing away from 270 degrees.</summary>
        public static float PlateKeel(float k, float t, float ang)
        {
            // `ang` is in radians. `edge` is its unsigned angular distance from 270 degrees,
            // turned back into radians. The last factor of the return falls linearly from 1 at 270
            // degrees to 0 at 0.45 rad, so only a narrow wedge around that angle bulges.
            float edge = Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 270f)) * Mathf.Deg2Rad;
            // Trace at t = 0.5 and ang = 270 degrees: the sine term is 1, and the rise ramp is
            // SmoothStep of 0.833, about 0.926. The fall ramp is still 0, so its factor is 1. That
            // gives bow 0.926 and a result of 0.018·k·0.926, about 0.0157 for k = 0.94. From t =
            // 0.90 up the fall ramp is 1 and the bulge is zero.
            float bow = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Clamp01(t))), 0.6f)
                * Mathf.SmoothStep(0f, 1f, (t - 0.25f) / 0.3f)
                * (1f - Mathf.SmoothStep(0f, 1f, (t - 0.74f) / 0.16f));
            return 0.018f * k * bow * Mathf.Max(0f, 1f - edge / 0.45f);
        }

        /// <summary>
        /// The id "PlateVBChest" builds the same geometry as "PlateChest", with `s_vb` raised for
        /// the whole build, while `s_piece` keeps the id exactly as passed. The finally block
        /// clears both flags even if the build throws, so neither carries over into the next piece.
        /// </summary>
        public static void Chest(GearDesign d, GearBody b, string id)
        {
            s_piece = id;
            s_vb = id == "PlateVBChest";
            try { ChestBuild(d, b, s_vb ? "PlateChest" : id); }
            finally { s_vb = false; s_vbKeep = false; }
        }
        private static void ChestBuild(GearDesign d, GearBody b, string id)
        {
            // Removing "Chest" turns "PlateChest" into "Plate". Every later set test compares
            // against this stripped name, and `SetMat` receives it too.
            id = id.Replace("Chest", "");
            float K = b.K;
            GearMat iron = SetMat(id);
            // Every anchor below is a lerp between these bone positions, and every size is a
            // multiple of K, so the armour follows the rig's proportions.
            Vector3 H = b.P("Hips"), S0 = b.P("Spine"), S = b.P("Spine1"), S2 = b.P("Spine2"), N = b.P("Neck");
            Vector3 top = Vector3.Lerp(S2, N, 0.85f);                                   // the cuirass top edge
            bool plate = id == "HalfPlate" || id == "Plate" || id == "Breastplate";
            float sw = id == "Breastplate" ? 0.85f : 1f;

            // padding between the body and the armour, by set
            float pad = plate ? (id == "Breastplate" ? 0.028f : OathRecurve) * K
                              : id == "ChainShirt" ? 0.012f * K : 0.015f * K;
            // HU is the hem point straight below the Hips bone. It drops 0.20K for ChainShirt,
            // 0.07K for Breastplate, 0.11K for the other plate sets and 0.12K otherwise.
            Vector3 HU = H - Vector3.up * (id == "ChainShirt" ? 0.20f
                : plate ? (id == "Breastplate" ? 0.07f : 0.11f) : 0.12f) * K;

            if (plate)
            {
                // The under layer over the pelvis, then the padded waist beneath the steel.
                Loft(d, b, "Hips", id == "Breastplate" ? Vector3.Lerp(HU, H, 0.7f) : Vector3.Lerp(HU, H, 0.45f),
                    Vector3.Lerp(S0, S, 0.4f), Under, 0.012f * K);
                // Inside this branch the set test holds, so the waist loft ends 0.6 of the way
                // from Spine to Spine1. For Breastplate the taper stays 1 up to t = 0.62, then
                // eases to 0.30; at t = 0.81 it is Lerp(1, 0.30, 0.5) = 0.65. The other plate sets
                // ease from t = 0.5 down to 0.20 by t = 0.9.
                Loft(d, b, "Spine", Vector3.Lerp(H, S0, 0.3f), Vector3.Lerp(S0, S,
                    (id == "HalfPlate" || id == "Plate" || id == "Breastplate") ? 0.6f : 0.7f),
                  iron, pad,
                  id == "HalfPlate" || id == "Plate" || id == "Breastplate"
                      ? (id == "Breastplate"
                      ? (Func<float, float>)(t => t < 0.62f ? 1f : Mathf.Lerp(1f, 0.30f, Mathf.SmoothStep(0f, 1f, (t - 0.62f) / 0.38f)))
                     : t => t < 0.5f ? 1f : Mathf.Lerp(1f, 0.20f, Mathf.SmoothStep(0f, 1f, (t - 0.5f) / 0.40f))) : null,
                  0.84f);
                if (id == "HalfPlate" || id == "Plate")
                {
                    // Five overlapping lames from the waist down over the hips, each with a strap
                    // band along its upper edge.
                    Vector3 HS = Vector3.Lerp(H, S0, 0.3f);
                    Func<float, float, float> fw = StripBack;
                    for (int i = 0; i < 5; i++)
                    {
                        var st = new GearMesh();
                        // Lame i spans from i/5 to (i + 1.35)/5 of the run from HS down to HU,
                        // clamped at 1. Lame 0 covers 0 to 0.27 and lame 4 covers 0.8 to 1, so
                        // each one overlaps the next by 0.07 of the run.
                        Vector3 a = Vector3.Lerp(HS, HU, Mathf.Min(1f, (i + 1.35f) / 5f)), c = Vector3.Lerp(HS, HU, i / 5f);
                        // The stand-off shrinks by 0.005K per lame, from an extra 0.025K on lame 0
                        // to 0.005K on lame 4, so each lame sits just outside the one after it.
                        // The flare 1 + 0.35·(1 − t) grows to 1.10 on the last lame.
                        Shell(st, b, a, c, Vector3.right, pad * 0.5f + 0.005f * K * (5 - i), 0.17f * K, 0.15f * K,
                            iron, 3, 28, 0f, 2f * Mathf.PI, t => 1f + (i == 4 ? 1.10f : 0.35f) * (1f - t), fieldBack: 0.30f * K, shB: fw);
                        Put(d, b, "Hips", "chest", st);
                        var bd = new GearMesh();
                        // The band covers the first tenth of the lame from its `a` end. It sits
                        // 0.0015K outside the lame so the two surfaces don't coincide, with a
                        // fixed 1.35 flare.
                        Shell(bd, b, a, Vector3.Lerp(a, c, 0.1f),
                            Vector3.right, pad * 0.5f + 0.005f * K * (5 - i) + 0.0015f * K, 0.17f * K, 0.12f * K, Strap, 1, 28, 0f, 2f * Mathf.PI, t => 1.35f, fieldBack: 0.30f * K, shB: fw);
                        Put(d, b, "Hips", "chest", bd);
                    }
                }
                if (id == "HalfPlate" || id == "Plate")
                {
                    // The breastplate over the chest, with its keel.
                    Loft(d, b, "Spine1", Vector3.Lerp(S0, S, 0.18f), top, iron, pad * 1.08f, null, 1.02f,
                      t => 1f - 0.20f * Mathf.SmoothStep(0f, 1f, (t - WaistU) / (TrimU - WaistU)),
                      (t, ang) => PlateKeel(0.94f, t, ang));
                }
                if (id != "HalfPlate" && id != "Plate")
                {
                    // The Breastplate keeps a softer keel; anything else gets two plain sections.
                    if (id == "Breastplate")
                        Loft(d, b, "Spine1", Vector3.Lerp(S0, S, 0.18f), top, iron, pad * 1.08f, null, 1.02f,
                            t => 1f - 0.22f * Mathf.SmoothStep(0f, 1f, (t - WaistU) / (TrimU - WaistU)),
                            (t, ang) => PlateKeel(0.48f, t, ang));
                    else
                    {
                        Loft(d, b, "Spine1", Vector3.Lerp(S0, S, 0.30f), Vector3.Lerp(S, S2, 0.75f),
                            iron, pad * 1.06f, t => 1f + 0.5f * Mathf.Sin(t * Mathf.PI * 0.9f), 1f);
                        Loft(d, b, "Spine2", Vector3.Lerp(S0, S, 0.6f), top,
                            iron, pad * 1.12f, t => 1f + 0.5f * Mathf.Sin(t * Mathf.PI), 1.04f);
                    }
                }
                var ng = new GearMesh();
                float ngk = K;
                if (id == "Breastplate")
                {
                    var band = new List<Vector3>();
                    for (int i = 0; i <= 10; i++)
                    {
                        Vector3 od = Vector3.Lerp(Vector3.Lerp(S, S2, 0.5f), Vector3.Lerp(b.P("Spine2"), b.P("Neck"), 0.6f), i / 10f);
                        float rr = 0.15f * ngk;
                        if (b.HasSurf) { float rc = b.Reach(Matrix4x4.TRS(od, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.02f * ngk, 0.98f, float.MaxValue); if (!float.IsNaN(rc)) rr = rc; }
                        band.Add(od + Vector3.forward * (rr + BreastplateOffset(ngk, 0.30f + 0.45f * i / 10f, 1.5f * Mathf.PI) + 0.008f * ngk));
                    }
                    ng = null;
                }
                if (ng != null) Put(d, b, "Spine1", "chest", ng);
            }
            else
            {
                // The hem flare is 1 + 4.5·(1 − t)^2.2. That is 5.5 at the hem, about 1.98 at t =
                // 0.5 and 1 at the top, which gives the deep waist skirt.
                Loft(d, b, "Hips", HU, Vector3.Lerp(S0, S, 0.4f),
                 iron, pad, t => 1f + 4.5f * Mathf.Pow(1f - t, 2.2f));            // the deep waist
                Loft(d, b, "Spine", Vector3.Lerp(H, S0, 0.3f), Vector3.Lerp(S0, S, 0.7f),
                 iron, pad * 1.1f, t => 1f + 0.5f * Mathf.Sin(t * Mathf.PI), 0.9f);
                Loft(d, b, "Spine1", Vector3.Lerp(S0, S, 0.3f), Vector3.Lerp(S, S2, 0.75f),
                 iron, pad * 1.18f,
                 t => 1f + 0.8f * Mathf.Sin(t * Mathf.PI * 0.9f));
                // The StuddedLeather taper keeps full width to t = 0.5, then eases to 0.35 at the
                // top. `BraceOffset` repeats this same formula so the studs sit on this surface.
                Loft(d, b, "Spine2", Vector3.Lerp(S0, S, 0.6f), top,
                 iron, pad * 1.3f,
                 t => 1f + 0.5f * Mathf.Sin(t * Mathf.PI), 1f,
                 id == "StuddedLeather" ? (Func<float, float>)(t => t < 0.5f ? 1f : Mathf.Lerp(1f, 0.35f, Mathf.SmoothStep(0f, 1f, (t - 0.5f) / 0.5f))) : null);
            }

            // ---- the arms ---------------------------------------------------------------
            for (int s = -1; s <= 1; s += 2)
            {
                // s = −1 builds the left side and s = 1 the right. Each side reads its own Arm,
                // ForeArm and Hand bones.
                string a = s < 0 ? "Left" : "Right";
                Vector3 oU = b.P(a + "Arm"), oE = b.P(a + "ForeArm"), oW = b.P(a + "Hand");
                // a shoulder cap, kept only by the sets without plate
                var asl = new GearMesh();
                // The cap runs from 20% past the Shoulder bone toward the upper arm to 20% down
                // the upper arm. It is built for every set, but only attached under the condition
                // below.
                Shell(asl, b, Vector3.Lerp(b.P(a + "Shoulder"), oU, 0.20f), Vector3.Lerp(oU, oE, 0.2f), Vector3.forward,
                    pad, 0.07f * K, 0.07f * K, iron, 4, 18,
                    0f, 2f * Mathf.PI, null, H, N, 0.14f * K);
                if (id != "HalfPlate" && id != "Plate" && id != "Breastplate") Put(d, b, a + "Shoulder", "chest", asl);
                // the sleeve, in mail for the half plate and the breastplate sets
                var va = new GearMesh();
                bool mailSl = id == "HalfPlate" || id == "Breastplate";
                GearMat mailA = mailSl ? SetMat("ChainShirt") : iron;
                // This is the sleeve length as a fraction of the upper arm: 0.40 for
                // StuddedLeather, 0.62 for ChainShirt and Breastplate, 0.85 for HalfPlate and 0.95
                // otherwise. The start at −0.25 extends the sleeve a quarter arm-length above the
                // arm joint.
                float sEnd = id == "StuddedLeather" ? 0.40f : id == "ChainShirt" ? 0.62f : id == "Breastplate" ? 0.62f : id == "HalfPlate" ? 0.85f : 0.95f;
                // StuddedLeather narrows to 0.45 of its radius by the end after t = 0.2, and Plate
                // keeps a constant radius. The other sets narrow 7% over the last 45% of the
                // sleeve.
                Shell(va, b, Vector3.Lerp(oU, oE, -0.25f), Vector3.Lerp(oU, oE, sEnd), Vector3.forward,
                    id == "Plate" ? 0.011f * K : plate ? 0.008f * K : 0.012f * K,
                    (mailSl ? 0.068f : 0.055f) * K, (mailSl ? 0.068f : 0.055f) * K,
                    mailA, 3, 16, 0f, 2f * Mathf.PI, t =>
                        id == "StuddedLeather"
                        ? (t < 0.20f ? 1f : 1f - 0.55f * Mathf.SmoothStep(0f, 1f, (t - 0.20f) / 0.80f))
                        : id == "Plate" ? 1f : 1f - 0.07f * Mathf.SmoothStep(0f, 1f, (t - 0.55f) / 0.45f), S2, H,
                    fieldBack: 0.12f * K);
                // the couter over the elbow
                if (id == "Plate")
                {
                    var vb = new GearMesh();
                    Vector3 vf = Vector3.Lerp(oU, oE, 0.90f);
                    // The couter is a part-ellipsoid centred 90% of the way to the elbow, pulled
                    // back 0.004K. The angle ranges passed limit it to a partial dome rather than
                    // a closed shell.
                    vb.Ellipsoid(vf - Vector3.forward * 0.004f * K, Vector3.right * 0.068f * K, Vector3.up * 0.085f * K,
                                 Vector3.forward * 0.072f * K, iron, 16, -0.45f * Mathf.PI, 0.45f * Mathf.PI,
                                 0, 0.85f * Mathf.PI, 2.15f * Mathf.PI, false);
                    Put(d, b, a + "ForeArm", "chest", vb);
                }
                Put(d, b, a + "Arm", "chest", va);
                // a mail cap over the top of the shoulder
                if (mailSl || id == "Plate")
                {
                    var mc = new GearMesh();
                    float mr = 0.085f * K;
                    // The cap is centred on the arm joint for HalfPlate, or when the rig has no
                    // Shoulder bone. Otherwise it is moved a quarter of the way toward the
                    // shoulder.
                    Vector3 mo = id == "HalfPlate" || !b.Has(a + "Shoulder") ? oU : Vector3.Lerp(oU, b.P(a + "Shoulder"), 0.25f);
                    mc.Ellipsoid(mo + Vector3.up * 0.025f * K, Vector3.right * mr * (id == "HalfPlate" ? 1.05f : 1.2f),
                        Vector3.up * mr * 0.8f, Vector3.forward * mr, SetMat("ChainShirt"), 18,
                        id == "HalfPlate" ? 0f : -0.3f * Mathf.PI, 0.5f * Mathf.PI, 0, 0f, 2f * Mathf.PI, false);
                    Put(d, b, a + "Arm", "chest", mc);
                }
                if (id == "Breastplate")
                {
                    var maH3 = new GearMesh();
                    {
                        Vector3 mcB = oU + Vector3.up * 0.015f * K;
                        // `mr3` is the horizontal direction from the Shoulder bone out to the
                        // upper arm. The cap is pushed 0.018K along it so it overhangs the outside
                        // of the arm.
                        Vector3 mr3 = Vector3.ProjectOnPlane(oU - b.P(a + "Shoulder"), Vector3.up).normalized;
                        Vector3 mCu = mcB + mr3 * 0.018f * K;
                        // a domed cap on the shoulder with three rings below it
                        float wc = 0.090f * K;
                        maH3.Ellipsoid(mCu, Vector3.right * wc * 1.15f, Vector3.up * wc * 0.9f, Vector3.forward * wc, iron, 18, -0.3f * Mathf.PI, 0.5f * Mathf.PI, 0, 0f, 2f * Mathf.PI, false);
                        // The three rings step down 0.026K each. They widen by 3% per ring and
                        // shrink in depth by OathRecurve per ring, so they fan out under the cap.
                        for (int m = 1; m <= 3; m++) maH3.Torus(mCu - Vector3.up * 0.026f * m * K, Vector3.right * wc * (1.02f + 0.03f * m), Vector3.forward * wc * (0.85f - OathRecurve * m), 0.008f * K, iron, 24, 5, 0f, 2f * Mathf.PI, 2.5f);
                        Put(d, b, a + "Arm", "chest", maH3);
                    }
                }
                if (id == "Plate")
                {
                    // the vambrace over the forearm and the gauntlet cuff over the hand
                    var fa = new GearMesh();
                    // The vambrace reaches 12% back past the elbow and 8% past the wrist, and it
                    // flares from 1.1 to 1.3 toward the hand.
                    Shell(fa, b, Vector3.Lerp(oE, oW, -0.12f), Vector3.Lerp(oE, oW, 1.08f), Vector3.forward,
                        0.014f * K, 0.045f * K, 0.045f * K, iron, 3, 16, 0f, 2f * Mathf.PI, t => 1.1f + 0.2f * t, fieldBack: 0.10f * K);
                    Put(d, b, a + "ForeArm", "chest", fa);
                    var nad = new GearMesh();
                    // The cuff runs along the forearm direction from 0.05K before the wrist to
                    // 0.10K past it.
                    Vector3 w0 = oW + (oW - oE).normalized * 0.10f * K;
                    Shell(nad, b, oW - (oW - oE).normalized * 0.05f * K,
                        w0, Vector3.forward, 0.010f * K, OathRecurve * K, 0.030f * K, iron, 3, 14, 0f, 2f * Mathf.PI, null, fieldBack: 0.090f * K);
                    Put(d, b, a + "Hand", "chest", nad);
                    // a domed cap over the upper arm with two lames below it, open toward the side
                    var bk = new GearMesh();
                    Vector3 bkO = oU + Vector3.up * 0.02f * K;
                    Vector3 bb = bkO + Vector3.ProjectOnPlane(oU - b.P(a + "Shoulder"), Vector3.up).normalized * 0.01f * K;
                    float bkR = (id == "Plate" ? 0.095f : 0.09f) * K;
                    // `brA` is the angle of the outward shoulder-to-arm direction in the
                    // horizontal plane, measured from +right toward +forward. The lames below are
                    // cut to an arc of ±0.32π around it.
                    float brA = Mathf.Atan2(Vector3.Dot(Vector3.ProjectOnPlane(oU - b.P(a + "Shoulder"), Vector3.up), Vector3.forward),
                                            Vector3.Dot(Vector3.ProjectOnPlane(oU - b.P(a + "Shoulder"), Vector3.up), Vector3.right));
                    for (int m = 0; m < 3; m++)
                    {
                        float rk = 1f + OathRecurve * m;
                        // Layer 0 is a full ring 1.18 wide. Layers 1 and 2 step down 0.026K each
                        // and are 1.05 wide, times 1 + OathRecurve·m. Their depth drops by 0.07
                        // per layer, so they tuck under the cap.
                        bk.Ellipsoid(bb - Vector3.up * 0.026f * m * K,
                            Vector3.right * bkR * (m == 0 ? 1.18f : 1.05f) * rk,
                            Vector3.up * bkR * 0.70f * (1f + 0.02f * m),
                            Vector3.forward * bkR * (0.85f - 0.07f * m), iron,
                            18, 0f, 0.5f * Mathf.PI,
                            0, m == 0 ? 0f : brA - 0.32f * Mathf.PI, m == 0 ? 2f * Mathf.PI : brA + 0.32f * Mathf.PI, false);
                    }
                    // `s_vbKeep` is raised only for this one `Put` and lowered right after, so no
                    // other mesh is attached with it set.
                    s_vbKeep = true; Put(d, b, a + "Arm", "chest", bk);
                    s_vbKeep = false;
                }
            }

            if (id == "StuddedLeather")
            {
                var st = new GearMesh();
                var fp = (F1: Vector3.Lerp(S0, S, 0.3f), T1: Vector3.Lerp(S, S2, 0.75f), F2: Vector3.Lerp(S0, S, 0.6f));
                // The leather's stand-off at pt: the Spine2 loft (F2 to the top) where it covers pt,
                // else the Spine1 loft (F1 to T1), with the pads those lofts use.
                float BraceOffset(Vector3 pt, (Vector3 F1, Vector3 T1, Vector3 F2) f)
                {
                    // `Along` returns the parameter of pt projected onto the segment, with 0 at
                    // `from` and 1 at `to`. The 1e-8 floor avoids a division by zero when both
                    // ends coincide.
                    float Along(Vector3 from, Vector3 to) => Vector3.Dot(pt - from, to - from) / Mathf.Max(1e-8f, (to - from).sqrMagnitude);
                    float u2 = Along(f.F2, top), u1 = Along(f.F1, f.T1);
                    // When both lofts cover pt, the Spine2 loft takes precedence. Its pad factor
                    // 1.3, bulge and taper match the loft built above. A point covered by neither
                    // loft falls back to the bare pad.
                    if (u2 >= 0f && u2 <= 1f)
                        return pad * 1.3f * (1f + 0.5f * Mathf.Sin(u2 * Mathf.PI)) * (u2 < 0.5f ? 1f : Mathf.Lerp(1f, 0.35f, Mathf.SmoothStep(0f, 1f, (u2 - 0.5f) / 0.5f)));
                    if (u1 >= 0f && u1 <= 1f) return pad * 1.18f * (1f + 0.8f * Mathf.Sin(u1 * Mathf.PI * 0.9f));
                    return pad;
                }
                // staggered rows of brass studs up the front of the torso
                for (int ring = 0; ring < 6; ring++)
                    for (int s = -3; s <= 3; s++)
                    {
                        // Odd rows shift by half a step of 0.025K. The |x| ≤ 0.14K cut leaves s =
                        // −2…2 (5 studs) on even rows and s = −3…2 (6 studs) on odd rows, so the
                        // six rows hold 33 studs in all.
                        float x = (s + (ring % 2 == 0 ? 0f : 0.5f)) * 0.05f * K;
                        if (Mathf.Abs(x) > 0.14f * K) continue;
                        // Each row climbs 0.15 of the span from Spine to the top edge, starting at
                        // 0.08, so the last row sits at 0.83.
                        Vector3 pos = Vector3.Lerp(S0, top, 0.08f + ring * 0.15f) + new Vector3(x, 0, 0);
                        float rr = 0.13f * K;
                        // The body radius defaults to 0.13K when there is no surface, or when
                        // `Reach` returns NaN.
                        if (b.HasSurf) { float rc = b.Reach(Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.02f * K, 0.98f, float.MaxValue); if (!float.IsNaN(rc)) rr = rc; }
                        // The stud base sits 0.002K below the leather surface (body reach plus
                        // stand-off), so it sinks in slightly rather than floating.
                        st.Cabochon(pos + Vector3.forward * (rr + BraceOffset(pos, fp) - 0.002f * K),
                            Vector3.forward, 0.017f * K, 0.017f * K, 0.011f * K, Brass, 10);
                    }
                Put(d, b, "Spine2", "chest", st);
            }

            // a bevor rising up the neck, with a trim ring around it
            if (id == "HalfPlate" || id == "Plate")
            {
                var bv = new GearMesh();
                // The bevor rises from 12% of the way from Spine2 to Neck up to 40% of the way
                // from Neck to Head.
                Shell(bv, b, Vector3.Lerp(S2, N, 0.12f), Vector3.Lerp(N, b.P("Head"), 0.4f), Vector3.right, 0.008f * K, 0.07f * K, 0.065f * K, iron, 5, 20, 0f, 2f * Mathf.PI, fieldBack: 0.17f * K);
                Put(d, b, "Neck", "chest", bv);
                var bvR = new GearMesh();
                Vector3 bvD = (b.P("Head") - N).normalized;
                // The trim ring is set 36% of the way up from Neck toward Head and oriented along
                // the neck direction, so it lies just inside the bevor's top.
                Trim(bvR, b, Vector3.Lerp(N, b.P("Head"), 0.36f), bvD, Vector3.right, 0.012f * K, 0.014f * K, iron, K, 0.13f * K);
                Put(d, b, "Neck", "chest", bvR);
            }
            // pauldrons capping the shoulders, with an inner plate where the rig has a shoulder bone
            if (id == "Plate" && b.HasSurf)
            {
                var pl = new GearMesh();
                foreach (string q in new[] { "Left", "Right" }) if (b.Has(q + "Arm"))
                    {
                        Vector3 o = b.P(q + "Arm");
                        bool sh = b.Has(q + "Shoulder");
                        // This cuts up to 8% off the radius over the last 45% of the shell. The
                        // cut is weighted by 1 − |sin(ang + 1.047)|, so it is largest where that
                        // sine is zero.
                        Func<float, float, float> gs = (t, ang) =>
                            1f - 0.08f * Mathf.SmoothStep(0f, 1f, (t - 0.55f) / 0.45f) * (1f - Mathf.Abs(Mathf.Sin(ang + 1.047f)));
                        // With a Shoulder bone the outer pauldron starts 0.3 of the way toward the
                        // neck, which leaves room for the inner plate. Without one it starts 0.01K
                        // above the arm joint.
                        Shell(pl, b, sh ? Vector3.Lerp(o, N, 0.3f) : o + Vector3.up * 0.01f * K, Vector3.Lerp(o, N, 0.7f),
                            Vector3.up, 0.012f * K, 0.05f * K, 0.05f * K, iron,
                            4, 12, -0.4f * Mathf.PI, 0.4f * Mathf.PI,
                            t => 1f - 2f * Mathf.SmoothStep(0f, 1f, (t - 0.7f) / 0.3f), fieldBack: 0.14f * K, shB: gs);
                        if (sh)
                        {
                            var pf = new GearMesh();
                            // The inner plate runs from just above the arm joint to 42% toward the
                            // neck. Its stand-off of 0.014K is a little larger than the outer's
                            // 0.012K, and it narrows by at most 15% near its end.
                            Shell(pf, b, o + Vector3.up * 0.01f * K, Vector3.Lerp(o, N, 0.42f), Vector3.up,
                                0.014f * K, 0.05f * K, 0.05f * K, iron, 4, 12, -0.4f * Mathf.PI, 0.4f * Mathf.PI, t => 1f - 0.15f * Mathf.SmoothStep(0f, 1f, (t - 0.7f) / 0.3f), fieldBack: 0.14f * K, shB: gs);
                            Put(d, b, q + "Shoulder", "chest", pf);
                        }
                    }
                Put(d, b, "Spine2", "chest", pl);
            }
            // mail over the shoulder tops for the plate sets
            if (id == "HalfPlate" || id == "Plate" || id == "Breastplate")
            {
                if (b.HasSurf)
                {
                    var gc = new GearMesh();
                    GearMat gk = SetMat("ChainShirt");
                    foreach (string q in new[] { "Left", "Right" }) if (b.Has(q + "Arm"))
                    {
                        Vector3 o = b.P(q + "Arm");
                        bool sh = b.Has(q + "Shoulder");
                        Func<float, float, float> mb = MailBack;
                        // The mail runs almost to the neck (0.97) over a wider arc (±0.55π) than
                        // the pauldrons, with a smaller stand-off of 0.006K. Every side's mail
                        // shares the single mesh `gc`, which is attached to Spine2.
                        Shell(gc, b, sh ? Vector3.Lerp(o, N, 0.3f) : o, Vector3.Lerp(o, N, 0.97f), Vector3.up, 0.006f * K, 0.05f * K, 0.05f * K, gk,
                            4, 14, -0.55f * Mathf.PI, 0.55f * Mathf.PI, fieldBack: 0.14f * K, shB: mb);
                        if (sh)
                        {
                        var gs = new GearMesh();
                        Shell(gs, b, o, Vector3.Lerp(o, N, 0.45f), Vector3.up, 0.008f * K, 0.05f * K, 0.05f * K, gk, 4, 14, -0.55f * Mathf.PI, 0.55f * Mathf.PI, fieldBack: 0.14f * K, shB: mb);
                        Put(d, b, q + "Shoulder", "chest", gs);
                    }
                    }
                    Put(d, b, "Spine2", "chest", gc);

                }
            }
            var tr = new GearMesh();
            {
                Vector3 d0 = (b.P("Head") - N).normalized;
                // The neckline trim sits 74%, 70% or 80% of the way from Spine2 to Neck, for
                // StuddedLeather, the plate sets and the rest. Its material is DarkLeather, Brass
                // or Strap by the same split, and Breastplate adds no trim.
                if (id != "Breastplate") Trim(tr, b, Vector3.Lerp(S2, N, id == "StuddedLeather" ? 0.74f : plate ? 0.70f : 0.80f), d0, Vector3.right,
                    0.014f * K, 0.03f * K, id == "StuddedLeather" ? DarkLeather : plate ? Brass : Strap,
                    K, 0.13f * K);
                Put(d, b, "Spine2", "chest", tr);
                // `ChestDetail` receives the stripped id along with the material, pad, plate flag
                // and top edge computed here, so it works from the same measurements as the pieces
                // above.
                ChestDetail(d, b, id, iron, pad, plate, top);
            }
        }
    }
}
