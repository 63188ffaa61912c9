/*
 * Builds leg armor meshes for a named armor set and attaches them to body bones, plus a helper
 * that lofts cheek bands for helms. Legs strips "Legs" from the id to get the set name, picks
 * materials, then builds a hip skirt and belt, and for each leg a thigh cup, a greave and
 * set-specific extras, each in its own GearMesh handed to Put with a bone name and "legs". It
 * stores the id in the shared field s_piece before building anything and ends by calling
 * LegsDetail. Cheeks lofts two mirrored arcs of 24 bands, each band with an outer and an inner
 * layer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        // --- leg harness per armor set ---
        public static void Legs(GearDesign d, GearBody b, string id)
        {
            s_piece = id;
            // Replace removes every "Legs", so "HalfPlateLegs" gives "HalfPlate" and "PlateLegs"
            // gives "Plate".
            string set = id.Replace("Legs", "");
            float k = b.K; GearMat m = SetMat(set);
            // ph groups the two plate sets; it chooses the shorter skirt drop and adds fauld,
            // cuisse, poleyn, strap and cuff pieces below.
            bool ph = set == "HalfPlate" || set == "Plate";
            // ChainShirt and StuddedLeather use the set material for the soft parts; every other
            // set gets the fixed leather from Leather(0.3, 0.2, 0.13).
            GearMat leather = set == "ChainShirt" ? m : set == "StuddedLeather" ? m : Leather(0.3f, 0.2f, 0.13f);
            // pelvis plate, a midriff skirt around the hips.
            Vector3 hips = b.P("Hips");
            GearMesh skirt = new GearMesh();
            // The skirt runs from 35% of the way from hips to spine down to 0.03k (plate) or 0.13k
            // below the hips, over a full turn (6.2831855 is 2π). For non-plate sets the profile
            // lambda gives 1 + 1.2·sin(π/2) = 2.2 at t = 0, falling to 1 at t = 1; plate sets only
            // reach 1.1.
            Shell(skirt, b, Vector3.Lerp(hips, b.P("Spine"), 0.35f) + Vector3.up * OathRecurve * k, hips - Vector3.up * (ph ? 0.03f : 0.13f) * k, Vector3.right, 0.010f * k, 0.17f * k, 0.12f * k, leather, 5, 28, 0, 6.2831855f, t => 1f + (ph ? 0.1f : 1.2f) * Mathf.Sin(Mathf.Clamp01(1 - t) * 3.1415927f * 0.5f), null, null, 0.22f * k);
            Put(d, b, "Hips", "legs", skirt);
            if (ph)
            {
                GearMesh fauld = new GearMesh();
                // Two fauld bands: band r starts 0.045k·r lower, ends 0.05k·r lower and is
                // 0.007k·r thicker, so band 1 overlaps below band 0.
                for (int r = 0; r < 2; r++)
                    Shell(fauld, b, Vector3.Lerp(hips, b.P("Spine"), 0.3f) - Vector3.up * (0.045f * r) * k, hips - Vector3.up * (0.1f + 0.05f * r) * k, Vector3.right, (0.03f + 0.007f * r) * k, 0.17f * k, 0.12f * k, m, 4, 28, 0, 6.2831855f, t3 => 1f + 0.3f * Mathf.Sin(Mathf.Clamp01(1 - t3) * 3.1415927f * 0.5f), null, null, 0.22f * k);
                Put(d, b, "Hips", "legs", fauld); // fauld bands over the cuirass skirt
            }
            // Belt at the waist.
            GearMesh belt = new GearMesh();
            // StuddedLeather gets a dark leather belt, plate sets the HalfPlate material and all
            // others Strap.
            Trim(belt, b, Vector3.Lerp(hips, b.P("Spine"), 0.35f), Vector3.up, Vector3.right, 0.035f * k, 0.026f * k, set == "StuddedLeather" ? DarkLeather : ph ? SetMat("HalfPlate") : Strap, k, 0.22f * k, 0, 6.2831855f);
            Put(d, b, "Hips", "legs", belt);
            // Runs twice: s = -1 builds the left leg, s = 1 the right.
            for (int s = -1; s <= 1; s += 2)
            {
                string pre = s < 0 ? "Left" : "Right";
                string other = s < 0 ? "Right" : "Left";
                Vector3 up = b.P(pre + "UpLeg"), low = b.P(pre + "Leg"), foot = b.P(pre + "Foot");
                // The opposite leg's thigh and knee points are passed only to the thigh-level
                // Shell calls (cup and cuisse pieces).
                Vector3 oUp = b.P(other + "UpLeg"), oLow = b.P(other + "Leg");
                // thigh cup
                GearMesh cup = new GearMesh();
                // The cup spans 2% to 102% of the thigh, just past the knee; its profile 1 +
                // 3.2·(1 − t)^1.6 is 4.2 at the top and 1 at the knee.
                Shell(cup, b, Vector3.Lerp(up, low, 0.02f), Vector3.Lerp(up, low, 1.02f), Vector3.right, 0.012f * k, 0.085f * k, 0.085f * k, leather, 4, 18, 0, 6.2831855f, t => 1f + 3.2f * Mathf.Pow(1 - t, 1.6f), oUp, oLow, 0.16f * k);
                Put(d, b, pre + "UpLeg", "legs", cup);
                // greave no longer than a boot: the shaft continues the hose/robe into the shoe
                GearMesh grv = new GearMesh();
                // Greave runs from the knee to 92% toward the foot. At t = 0.4 the sine term
                // peaks, giving 1 + 1·(1 − 0.12) = 1.88; past t = 0.8 a squared ramp adds up to 3
                // (0.15 for ChainShirt), so at t = 1 the profile is 4 or 1.15.
                Shell(grv, b, Vector3.Lerp(low, foot, 0f), Vector3.Lerp(low, foot, 0.92f), Vector3.right, 0.010f * k, 0.060f * k, 0.060f * k, leather, 4, 16, 0, 6.2831855f, t =>
                    1f + 1.0f * Mathf.Sin(Mathf.Clamp01(t * 1.25f) * 3.1415927f) * (1 - 0.3f * t) + (set == "ChainShirt" ? 0.15f : 3f) * Mathf.Pow(Mathf.Clamp01((t - 0.8f) / 0.2f), 2f), null, null, 0.12f * k);
                Put(d, b, pre + "Leg", "legs", grv);
                // Plate, HalfPlate, Breastplate and ChainShirt get a knee boss.
                if (ph || set == "Breastplate" || set == "ChainShirt")
                {
                    // knee boss: a metal disc over the kneecap with the family gem
                    GearMesh kb = new GearMesh();
                    // knee boss seats on the kneecap at mid-shin
                    float reach = 0.06f * k;
                    if (b.HasSurf)
                    {
                        // Only when b.HasSurf is true is Reach queried forward from the knee
                        // point; a NaN result keeps the 0.06k default.
                        float hh = b.Reach(Matrix4x4.TRS(low, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.03f * k, 0.98f);
                        if (!float.IsNaN(hh)) reach = hh;
                    }
                    // The boss centre sits 0.012k short of the reach distance along forward.
                    Vector3 ctr = low + Vector3.forward * (reach - 0.012f * k);
                    // Plate sets get the larger disc (0.085/0.105/0.06 against 0.075/0.09/0.05),
                    // and every set uses the HalfPlate material here.
                    kb.Ellipsoid(ctr, Vector3.right * (ph ? 0.085f : 0.075f) * k, Vector3.up * (ph ? 0.105f : 0.090f) * k, Vector3.forward * (ph ? 0.06f : 0.050f) * k, SetMat("HalfPlate"), 16, 0, Mathf.PI * 0.5f, 0, 0);
                    kb.Gem(ctr + Vector3.forward * 0.02f * k, Vector3.forward, 0.012f * k, SetMat("HalfPlate"), 4);
                    if (set == "Plate")
                    {
                        // Rim radii 0.088/0.108 sit just outside the plate boss radii 0.085/0.105.
                        kb.Torus(ctr, Vector3.right * 0.088f * k, Vector3.up * 0.108f * k, 0.007f * k, SetMat("HalfPlate"), 32, 5, 0, Mathf.PI * 2, 1.6f); // rim around the knee boss
                        for (int w = 0; w < 2; w++)
                        {
                            // Two arcs at 0.125k above and below the boss centre, set back 0.02k,
                            // each sweeping π/20 to 19π/20.
                            float arc = (w == 0 ? 0.125f : -0.125f);
                            kb.Torus(ctr + Vector3.up * arc * k - Vector3.forward * 0.02f * k,
                                Vector3.right * 0.078f * k, Vector3.forward * 0.05f * k, 0.007f * k, SetMat("HalfPlate"), 20, 5, 0.15707964f, 2.984513f, 1.5f);
                        }
                    }
                    Put(d, b, pre + "Leg", "legs", kb);
                }
                if (ph)
                {
                    // cuisse: broad plates down the front of the thigh
                    GearMesh cuisse = new GearMesh();
                    bool main = true;  // main practice has no articulated overlaps
                    // Each Vector2 is a start and end fraction along the thigh; with main true the
                    // single span 0.1 to 0.98 is used.
                    Vector2[] panels = main ? new[] { new Vector2(0.1f, 0.98f) }
                        : new[] { new Vector2(0.14f, 0.40f), new Vector2(0.52f, 0.84f) };
                    // The lambda maps t back to the bone fraction with Lerp(pn.x, pn.y, t), so the
                    // sine bulge peaks at fraction 0.5 with value 1.5.
                    foreach (var pn in panels)
                        Shell(cuisse, b, Vector3.Lerp(up, low, pn.x), Vector3.Lerp(up, low, pn.y), Vector3.right, 0.034f * k, 0.09f * k, 0.09f * k, m, 3, 16, 0, 6.2831855f, t => 1f + 0.5f * Mathf.Sin(Mathf.Lerp(pn.x, pn.y, t) * 3.1415927f), oUp, oLow, 0.16f * k);
                    Put(d, b, pre + "UpLeg", "legs", cuisse);
                    GearMesh poleyn = new GearMesh();
                    // panels is reused for the poleyn, whose span starts at fraction OathRecurve
                    // along the shin.
                    panels = main ? new[] { new Vector2(OathRecurve, 0.95f) }
                        : new[] { new Vector2(0.14f, 0.40f), new Vector2(0.52f, 0.85f) };
                    // With f the shin fraction, the profile is 1 + 0.9·sin(min(1.2f, 1)·0.75π) −
                    // 0.5f²; at f = 0.95 that is 1 + 0.636 − 0.451 ≈ 1.19.
                    foreach (var pn in panels)
                        Shell(poleyn, b, Vector3.Lerp(low, foot, pn.x), Vector3.Lerp(low, foot, pn.y), Vector3.right, 0.024f * k, 0.065f * k, 0.065f * k, m, 4, 18, 0, 6.2831855f, t => 1f + 0.9f * Mathf.Sin(Mathf.Clamp01(Mathf.Lerp(pn.x, pn.y, t) * 1.2f) * 3.1415927f * 0.75f) - 0.5f * Mathf.Pow(Mathf.Lerp(pn.x, pn.y, t), 2f), null, null, 0.12f * k);
                    Put(d, b, pre + "Leg", "legs", poleyn);
                }
                if (ph)
                {
                    // leather straps and steel bands on thigh and shin, and a brass-trimmed leather shoe cuff
                    GearMesh straps = new GearMesh();
                    // Unit thigh and shin directions, used as the axes of the bands below.
                    Vector3 t1 = (low - up).normalized, t2 = (foot - low).normalized;
                    // leatherBits is attached to the UpLeg bone and straps to the Leg bone, so
                    // each band follows its own bone.
                    GearMesh leatherBits = new GearMesh();
                    Trim(leatherBits, b, Vector3.Lerp(up, low, 0.97f), t1, Vector3.right, 0.030f * k, 0.042f * k, DarkLeather, k, 0.14f * k);
                    Trim(straps, b, Vector3.Lerp(low, foot, 0.06f), t2, Vector3.right, 0.030f * k, 0.03f * k, DarkLeather, k, 0.11f * k);
                    Trim(leatherBits, b, Vector3.Lerp(up, low, 0.13f), t1, Vector3.right, 0.012f * k, 0.042f * k, DarkSteel, k, 0.14f * k);
                    Trim(straps, b, Vector3.Lerp(low, foot, 0.5f), t2, Vector3.right, 0.010f * k, 0.03f * k, DarkSteel, k, 0.11f * k);
                    Put(d, b, pre + "Leg", "legs", straps);
                    Put(d, b, pre + "UpLeg", "legs", leatherBits);
                    GearMesh snk = new GearMesh();
                    // Shoe cuff from 84% of the shin to the foot; its profile 1 + 0.7t² widens to
                    // 1.7 at the foot, and the Brass trim sits on its upper edge.
                    Shell(snk, b, Vector3.Lerp(low, foot, 0.84f), Vector3.Lerp(low, foot, 1f), Vector3.right, 0.03f * k, 0.065f * k, 0.065f * k, DarkLeather, 3, 16, 0, 6.2831855f, t => 1f + 0.7f * t * t, null, null, 0.12f * k);
                    Trim(snk, b, Vector3.Lerp(low, foot, 0.84f), t2, Vector3.right, 0.010f * k, 0.036f * k, Brass, k, 0.11f * k);
                    Put(d, b, pre + "Leg", "legs", snk);
                }
                if (!ph)
                {
                    // straps over thigh and shin; studded leather adds a knee cap
                    GearMesh strap = new GearMesh();
                    // tshin is the thigh direction (low minus up); the 1.12 band is extrapolated
                    // past the knee along it.
                    Vector3 tshin = (low - up).normalized;
                    GearMat trim = (set == "StuddedLeather" ? DarkLeather : Strap);
                    // two belt/strap bands over the thigh, exposed up the leg
                    foreach (float bt in new[] { 0.86f, 1.12f })
                        Trim(strap, b, Vector3.Lerp(up, low, bt), tshin, Vector3.right, 0.030f * k, 0.022f * k, trim, k, 0.13f * k);
                    Trim(strap, b, Vector3.Lerp(low, foot, 0.5f), (foot - low).normalized, Vector3.right, 0.030f * k, 0.020f * k, trim, k, 0.10f * k);
                    // a dark leather knee cap
                    if (set == "StuddedLeather")
                    {
                        // Same forward reach probe and NaN fallback as the knee boss.
                        float reach = 0.06f * k;
                        if (b.HasSurf)
                        {
                            float hh = b.Reach(Matrix4x4.TRS(low, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.03f * k, 0.98f);
                            if (!float.IsNaN(hh)) reach = hh;
                        }
                        strap.Ellipsoid(low + Vector3.forward * (reach - 0.012f * k), Vector3.right * 0.07f * k, Vector3.up * 0.085f * k, Vector3.forward * 0.045f * k, DarkLeather, 14, 0, Mathf.PI * 0.5f, 0, 0);
                    }
                    // shin lams down to the shoe
                    GearMesh lams = new GearMesh();
                    // Lams cover 12% to 80% of the shin over a partial arc, 0.12π to 0.76π rather
                    // than a full turn.
                    Shell(lams, b, Vector3.Lerp(low, foot, 0.12f), Vector3.Lerp(low, foot, 0.8f), Vector3.right, 0.020f * k, 0.065f * k, 0.065f * k, set == "StuddedLeather" ? DarkLeather : SetMat("HalfPlate"), 3, 12, 0.37699112f, 2.3876104f, t => 1f + 0.8f * Mathf.Sin(Mathf.Clamp01(t * 1.2f) * 3.1415927f * 0.75f), null, null, 0.12f * k);
                    Put(d, b, pre + "Leg", "legs", lams);
                    Put(d, b, pre + "Leg", "legs", strap);
                }
                if (set == "StuddedLeather" || set == "Breastplate")
                {
                    // leather shoe cuff with a strap band
                    GearMesh tas = new GearMesh();
                    Vector3 tdir = (foot - low).normalized;
                    // Cuff from 82% of the shin, with a Strap band at its top edge.
                    Shell(tas, b, Vector3.Lerp(low, foot, 0.82f), Vector3.Lerp(low, foot, 1f), Vector3.right, 0.03f * k, 0.065f * k, 0.065f * k, DarkLeather, 3, 16, 0, 6.2831855f, t => 1f + 0.7f * t * t, null, null, 0.12f * k);
                    Trim(tas, b, Vector3.Lerp(low, foot, 0.82f), tdir, Vector3.right, 0.010f * k, 0.036f * k, Strap, k, 0.11f * k);
                    Put(d, b, pre + "Leg", "legs", tas);
                }
                if (set == "Breastplate")
                {
                    // cuisse is two lames at the top of the thigh
                    GearMesh cui = new GearMesh();
                    for (int l = 0; l < 2; l++)
                    {
                        // Lame 0 spans −0.02 to 0.12 of the thigh and lame 1 spans 0.07 to 0.21,
                        // overlapping by 0.05; both are lifted 0.05k and have no profile function.
                        float t0 = -0.020f + 0.090f * l, t1 = t0 + 0.140f;
                        Shell(cui, b, Vector3.Lerp(up, low, t0) + Vector3.up * 0.05f * k, Vector3.Lerp(up, low, t1) + Vector3.up * 0.05f * k, Vector3.right, (0.034f + 0.007f * l) * k, 0.10f * k, 0.10f * k, m, 2, 14, Mathf.PI * 0.1f, Mathf.PI * 0.8f, null, oUp, oLow, 0.18f * k);
                    }
                    Put(d, b, pre + "UpLeg", "legs", cui);
                }
                if (set == "Plate")
                {
                    GearMesh cuisse = new GearMesh();
                    for (int l = 0; l < 3; l++)
                    {
                        // Three lames at −0.02–0.09, 0.055–0.165 and 0.13–0.24; the arc is 0.75π
                        // wide on both sides but rotated per side, 0.35π–1.1π on the left and
                        // −0.1π–0.65π on the right.
                        float t0 = -0.020f + 0.075f * l, t1 = t0 + 0.11f;
                        Shell(cuisse, b, Vector3.Lerp(up, low, t0) + Vector3.up * 0.05f * k, Vector3.Lerp(up, low, t1) + Vector3.up * 0.05f * k, Vector3.right, (OathRecurve + 0.007f * l) * k, 0.10f * k, 0.10f * k, m, 2, 14, pre == "Left" ? Mathf.PI * 0.35f : -Mathf.PI * 0.1f, pre == "Left" ? Mathf.PI * 1.1f : Mathf.PI * 0.65f, null, oUp, oLow, 0.18f * k);
                    }
                    // For Plate this adds to the cuisse already placed on UpLeg by the ph block.
                    Put(d, b, pre + "UpLeg", "legs", cuisse);
                }
            }
            // Runs once after both legs, with the stripped set name and the set material.
            LegsDetail(d, b, set, m);
        }

        // --- helms ---
        public static bool IsHelm(string id) => id.EndsWith("Helm") && Array.IndexOf(Sets, id.Replace("Helm", "")) >= 0;

        /// <summary>
        /// Heights scale by k, while the radii ex and ez scale only by s and the grow factor; drop
        /// must be nonzero, since drop2 / drop divides by it.
        /// </summary>
        private static void Cheeks(GearMesh m, Vector3 hc, float ex, float ez, float k, float s, GearMat mat, float top, float drop, float grow, float arc)
        {
            for (int sd = 0; sd < 2; sd++)
            {
                // Side 0 covers −0.15·arc to 0.85·arc and side 1 covers π − 0.85·arc to π +
                // 0.15·arc, mirror images under θ → π − θ.
                float a0 = sd == 0 ? Mathf.PI * 2 - arc * 0.15f : Mathf.PI - arc * 0.85f;
                for (int band = 0; band < 24; band++)
                {
                    // z runs from about −0.979 to 0.979; drop2 is the full drop at z = 0 and about
                    // 0.61·drop at the ends (0.5 + 0.5·√0.05), so the cheeks are shorter at front
                    // and back.
                    float z = (band + 0.5f) / 24f * 2 - 1f;
                    float drop2 = drop * (0.5f + 0.5f * Mathf.Sqrt(Mathf.Max(0, 1 - z * z * 0.95f)));
                    var r1 = new List<GearMesh.Ring>();
                    for (int i = 0; i <= 3; i++)
                    {
                        // The outer ring scale grows from 1.03 at the top to 1.03 +
                        // grow·drop2/drop at the bottom.
                        float f = i / 3f; float gk = 1.03f + grow * f * drop2 / drop;
                        r1.Add(new GearMesh.Ring(hc + Vector3.up * (top - f * drop2) * k, Vector3.right * ex * s * gk, Vector3.forward * ez * s * gk, 0));
                    }
                    // Each band sweeps arc/24 widened by 0.5%, so neighbouring bands overlap
                    // slightly.
                    m.Loft(r1, mat, 2, false, false, a0 + arc * band / 24f, arc / 24f * 1.005f);
                    var r2 = new List<GearMesh.Ring>();
                    for (int i = 0; i <= 3; i++)
                    {
                        // The inner layer repeats the outer rings at scale 1.0, 0.03 smaller than
                        // the outer layer.
                        float f = i / 3f; float gk = 1.0f + grow * f * drop2 / drop;
                        r2.Add(new GearMesh.Ring(hc + Vector3.up * (top - f * drop2) * k, Vector3.right * ex * s * gk, Vector3.forward * ez * s * gk, 0));
                    }
                    m.Loft(r2, mat, 2, false, false, a0 + arc * band / 24f, arc / 24f * 1.005f, true);
                }
            }
        }
    }
}
