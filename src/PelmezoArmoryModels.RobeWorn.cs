/*
 * Builds a worn robe as meshes fitted to a character's bones. A stack of elliptical rings, running
 * from below the hips up to the neck, is first sized from fixed proportions. When the body has a
 * probe-able surface, the rings are widened against the measured body depth, then reshaped per
 * robe style. They are then subdivided into fold rings and turned into an outer tube, lining,
 * collar, sash, an optional clasp or coloured patches, and a two-piece sleeve per arm. Ring radii
 * stay in units of the body scale k until meshes are made. Fit results go into the shared FitCloth
 * and FitBody lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        /// <summary>
        /// d receives the finished meshes through Put, b supplies bone positions, scale and surface
        /// probes, and s picks the style through its Id, trim, gem and clasp.
        /// </summary>
        public static void RobeWorn(GearDesign d, GearBody b, CapeSpec s)
        {
            var robe = new RobeState();
            // k is stored on the robe and scales every offset below; the ring radii are unitless
            // multiples of it.
            float k = robe.k = b.K;
            bool fold = s.Id == "RobeUseful";
            foldU = fold ? 4f : 1f;
            foldV = fold ? 3f : 1f;
            // shell colours the lining InnerTube and, blended with the trim, the collar for
            // non-linen styles.
            var shell = fold ? new Color(0.34f,0.31f,0.27f)
                : s.Id == "RobeEyes" ? new Color(0.20f,0.14f,0.10f)
                : s.Id == "RobeStars" ? new Color(ClothPad,ClothPad,0.12f)
                : new Color(0.05f,0.06f,0.16f);
            var grb = fold ? new GearMat(new Color(0.6f,0.6f,0.57f), 0f, 0f, 0f, "linen")
                           : new GearMat(Color.white, 0f, 0.12f, 0f, "robe_"+s.Id);
            var hls = fold ? new GearMat(new Color(0.42f,0.17f,0.12f), 0f, 0.15f, 0f, "weave") : s.Trim;
            // red is used for the sash and knot; for styles other than the linen and "RobeEyes"
            // ones it is the trim colour at 55%.
            var red = fold || s.Id=="RobeEyes" ? new GearMat(new Color(0.5f,0.34f,0.18f), 0f, 0.15f, 0f, "weave")
                : new GearMat(s.Trim.C*0.55f, 0f, 0.30f, 0f, "weave");
            // drag is true only for the linen robe on a race prefab that RobeShrinkFor rejects and
            // whose name contains the given substring; it lowers the upper depth limit and selects
            // the multiplicative skirt path.
            bool drag = fold && !RaceModel.RobeShrinkFor(b.RacePrefab)
                && b.RacePrefab != null && b.RacePrefab.Contains("Halfling");
            UnityEngine.Vector3 hips = b.P("Hips"), spine = b.P("Spine"),
                mid = b.P("Spine1"), should = b.P("Spine2"), neck = b.P("Neck");
            // spikeOn needs the linen robe, the default body (null prefab) and RobeSpikeRoom; it
            // raises the chest top to the neck and moves the sleeve start onto the shoulder.
            bool spikeOn = fold && b.RacePrefab == null && RaceModel.RobeSpikeRoom;
            UnityEngine.Vector3 chestT = Vector3.Lerp(should, neck, spikeOn ? 1f : 0.85f);
            UnityEngine.Vector3 U = Vector3.up, R = Vector3.right, Z = Vector3.forward;
            // Each tuple holds a centre, a half width along x, a half depth along z and a fold
            // amount, ordered bottom to top. Indices 0-3 hang below the hips, 4-7 sit on the hips,
            // Spine, Spine1 and Spine2, and 8-10 lead into the collar; later code addresses rings
            // by these indices.
            var rings = new List<(Vector3 c, float rx, float rz, float fold)> {
                (hips - U*0.66f*k,  0.330f,0.250f,0.30f),
                (hips - U*0.46f*k,  0.265f,0.200f,0.26f),
                (hips - U*0.26f*k,  0.215f,0.160f,0.20f),
                (hips - U*0.06f*k,  0.180f,0.135f,0.13f),
                (hips,              0.178f,0.133f,0.06f),
                (spine,             0.165f,0.120f,0.00f),
                (mid,               0.185f,0.130f,0.00f),
                (should,            0.225f,0.145f,0.00f),
                (Vector3.Lerp(should, chestT, 0.55f), 0.175f,0.125f,0.00f),
                (chestT,            0.100f,0.082f,0.00f),
                (chestT + U*0.018f*k, 0.090f,0.076f,0.00f),
            };
            // body support depth at every ring centre
            bool shrinks = RaceModel.RobeShrinkFor(b.RacePrefab);
            // The shrink path reshapes only the first nine rings, up to the neck transition.
            if (b.HasSurf && shrinks) {
                const int B = 9;
                var depth = new float[B];
                for (int i = 0; i < B; i++) {
                    var ring = rings[i];
                    float k0 = (i<=3?ClothPad:0.06f)*k;
                    // The body is probed in front and behind, and the larger support wins; NaN
                    // stands for no hit.
                    float rem = Mathf.Max(Support(b, ring.c, U, Z, k0, 0.5f), Support(b, ring.c, U, -Z, k0, 0.5f));
                    // depth is the needed half depth as a multiple of the ring's own: with k=1,
                    // rem+ClothPad=0.25 on ring 5 (rz 0.165) gives 1.52. It is clamped to 1..2.5,
                    // and a miss gives 1.
                    depth[i] = float.IsNaN(rem) ? 1f : Mathf.Clamp((rem + ClothPad) / k / ring.rz, 1f, 2.5f);
                }
                // Three passes of a 0.25/0.5/0.25 smoothing kernel. Each pass reads a copy so that
                // updated values don't feed into their neighbours, and the end rings reuse their
                // own value.
                for (int pass=0; pass<3; pass++) {
                    var prev = (float[])depth.Clone();
                    for (int i=0;i<B;i++) depth[i] = 0.25f*prev[Mathf.Max(0,i-1)] + 0.5f*prev[i] + 0.25f*prev[Mathf.Min(B-1,i+1)];
                }
                float chest0 = 0.5f*(depth[4]+depth[5]);
                // The chest rings may exceed the hips-to-spine average by 12% per ring: with
                // chest0=1.4, ring 6 is capped at 1.568 and ring 8 at 1.904, and never below 1.
                for (int i=6;i<B;i++) depth[i] = Mathf.Max(1f, Mathf.Min(depth[i], chest0*(1f+0.12f*(i-5))));
                // All skirt rings take the hip depth, capped at 1.5.
                for (int i=0;i<=3;i++) depth[i] = Mathf.Min(depth[4], 1.5f);
                var dbg = new System.Text.StringBuilder();
                for (int i=0;i<B;i++) {
                    var ring = rings[i];
                    // Depth becomes scale at 85% strength: depth 2 gives dz 1.85; rings from the
                    // hips up widen by half that (dx 1.425), while skirt rings widen as much as
                    // they deepen.
                    float dz = 1f + 0.85f*(depth[i]-1f);
                    float dx = i>=4 ? 1f + 0.5f*(dz-1f) : dz;
                    dbg.Append(dz.ToString("0.00")).Append(' ');
                    rings[i] = (ring.c, ring.rx*dx, ring.rz*dz, ring.fold);
                }
                // This runs top-down so that each skirt ring becomes at least as large as the one
                // above, and the increases cascade down to the hem.
                for (int i=3;i>=0;i--)
                    rings[i] = (rings[i].c, Mathf.Max(rings[i].rx, rings[i+1].rx),
                        Mathf.Max(rings[i].rz, rings[i+1].rz), rings[i].fold);
                // One named race prefab gets extra width and front-back swell on the skirt rings.
                if (b.RacePrefab != null && b.RacePrefab == "PELMEZO_Race_Halfling_F" && RaceModel.RobeSpikeRoom) {
                    var girth = new[] {1.0f,1.06f,1.10f,1.08f};
                    var swell = new[] {1.0f,1.2f,1.3f,1.2f};
                    for (int i=0;i<=3;i++) rings[i] = (rings[i].c, rings[i].rx*girth[i], rings[i].rz*swell[i], rings[i].fold);
                }
                Jotunn.Logger.LogInfo($"RobeShrink rings {s.Id} {b.RacePrefab??"vanilla"} k {k:0.00} scale per ring: "+dbg);
            } else if (b.HasSurf) {
                // Without shrinking, all eleven rings are probed.
                for (int i=0;i<rings.Count;i++) {
                    // upper marks rings 0-3, the skirt below the hips, not the top of the robe.
                    bool upper = i<=3, frac = fold && !drag;
                    float k0 = upper ? (frac ? ClothPad*k : 0.12f) : 0.09f;
                    float rem = Mathf.Max(Support(b, rings[i].c, U, Z, k0, 0.5f), Support(b, rings[i].c, U, -Z, k0, 0.5f));
                    // The fitted depth never drops below the ring's rz and is capped at 2x for
                    // drag, 3.2x for other skirt rings and 3.4x above the hips; a miss keeps rz.
                    float rry = float.IsNaN(rem) ? rings[i].rz
                        : Mathf.Clamp((rem + (upper ? 0.06f : 0.05f))/k, rings[i].rz, rings[i].rz*(upper ? (drag ? 2.0f : 3.2f) : 3.4f));
                    // The linen robe without drag trusts only the front probe for the skirt, so a
                    // miss leaves NaN depth, which the linen branch below refills for rings 0-2.
                    if (frac && upper) {
                        float cap = Support(b, rings[i].c, U, Z, k0, 0.5f);
                        rry = float.IsNaN(cap) ? float.NaN : Mathf.Clamp((cap + 0.06f)/k, rings[i].rz, rings[i].rz*3.2f);
                    }
                    // Width follows the depth ratio with a cap: a ratio of 2 gives rx*1.8 above
                    // the hips, but only rx*1.2 on linen rings 0-2.
                    float wx = float.IsNaN(rry) ? rings[i].rx
                        : rings[i].rx*Mathf.Min(upper ? (frac && i <= 2 ? 1.2f : 1.7f) : 1.8f, rry/rings[i].rz);
                    rings[i] = (rings[i].c, wx, rry, rings[i].fold);
                }
            }
            // Non-linen robes get a fuller skirt and a rebuilt shoulder and collar profile.
            if (!fold) {
                var rW = new[]{1.1f,1.1f,1.1f,1.1f,1.08f,1.04f};
                var rD = new[]{1.3f,1.4f,1.6f,1.7f,1.35f,1.12f};
                for (int i=0;i<=5;i++) rings[i] = (rings[i].c, rings[i].rx*rW[i], rings[i].rz*rD[i], rings[i].fold);
                // ashY is the higher arm bone and ashX is half the distance between the arms, used
                // to clear the shoulders.
                float ashY = Mathf.Max(b.P("LeftArm").y, b.P("RightArm").y);
                float ashX = Mathf.Abs(b.P("LeftArm").x - b.P("RightArm").x)*0.5f;
                // lift is the fraction of the way from the shoulders to the chest top: should.y
                // 1.4, chestT.y 1.6 and ashY+0.05k 1.5 give 0.5. The denominator is floored at
                // 0.02 and the result is clamped to 0.15..0.85.
                float lift = Mathf.Clamp((ashY + 0.05f*k - should.y) / Mathf.Max(0.02f, chestT.y - should.y), 0.15f, 0.85f);
                // The shoulder half width is at least 0.205, or wide enough to pass the arm bones
                // plus 0.09.
                float clift = Mathf.Max(0.205f, ashX/k + 0.09f);
                float crz = Mathf.Max(rings[7].rz, 0.15f);
                rings[7] = (rings[7].c, Mathf.Max(rings[7].rx, clift), Mathf.Max(rings[7].rz, 0.16f), 0f);
                rings[8] = (Vector3.Lerp(should, chestT, lift), clift, crz, 0f);
                float ct = (lift+1f)*0.5f;
                // The inserted ring sits halfway between lift and the chest top (lift 0.5 gives
                // 0.75), making twelve rings and shifting the collar rings to 10 and 11.
                rings.Insert(9, (Vector3.Lerp(should, chestT, ct), Mathf.Lerp(clift,0.10f,0.6f), Mathf.Lerp(crz,0.082f,0.6f), 0f));
            } else {
                var rW = new[]{1.08f,1.08f,1.08f,1.06f,1.06f,1.03f};
                var rD = new[]{1.2f,1.3f,1.4f,1.45f,1.35f,1.12f};
                // This is the surface-fitted linen path, which follows the front-probe fitting
                // above.
                if (b.HasSurf && !drag && !shrinks) {
                    // Missing depths are taken from the ring above plus 6%, top-down so that the
                    // fills chain.
                    for (int i=2;i>=0;i--) if (float.IsNaN(rings[i].rz))
                        rings[i] = (rings[i].c, rings[i+1].rx*1.06f, rings[i+1].rz*1.06f, rings[i].fold);
                    var wS = new[]{1.04f,1.04f,1.04f,1.04f,1.03f,1.02f};
                    // These depth additions are in k units rather than factors, so thin skirts
                    // gain proportionally more.
                    var lS = new[]{0.14f,0.22f,0.25f,0.2f,0.05f,0f};
                    for (int i=0;i<=5;i++) rings[i] = (rings[i].c, rings[i].rx*wS[i],
                        rings[i].rz+lS[i], rings[i].fold);
                    // The skirt is kept flaring downward, but it may be 3% shallower than the ring
                    // above.
                    for (int i=2;i>=0;i--)
                        rings[i] = (rings[i].c, Mathf.Max(rings[i].rx, rings[i+1].rx),
                            Mathf.Max(rings[i].rz, rings[i+1].rz*0.97f), rings[i].fold);
                } else
                    for (int i=0;i<=5;i++) rings[i] = (rings[i].c, rings[i].rx*rW[i], rings[i].rz*rD[i], rings[i].fold);
                // The linen robe on the default body with spike room gets the same shoulder
                // rebuild, with larger clearances, but ring 7 keeps its width.
                if (b.RacePrefab == null && RaceModel.RobeSpikeRoom) {
                    float ashY = Mathf.Max(b.P("LeftArm").y, b.P("RightArm").y);
                    float ashX = Mathf.Abs(b.P("LeftArm").x - b.P("RightArm").x)*0.5f;
                    float lift = Mathf.Clamp((ashY + 0.11f*k - should.y) / Mathf.Max(0.02f, chestT.y - should.y), 0.15f, 0.85f);
                    float clift = Mathf.Max(0.215f, ashX/k + 0.14f);
                    float crz = Mathf.Max(rings[7].rz, 0.16f);
                    rings[7] = (rings[7].c, rings[7].rx, Mathf.Max(rings[7].rz, 0.16f), 0f);
                    rings[8] = (Vector3.Lerp(should, chestT, lift), clift, crz, 0f);
                    float ct = (lift+1f)*0.5f;
                    Vector3 cap = Vector3.Lerp(should, chestT, ct);
                    float capRz = Mathf.Lerp(crz,0.082f,0.35f);
                    if (b.HasSurf) {
                        float cSup = Mathf.Max(Support(b, cap, U, Z, 0.05f*k, 0.5f), Support(b, cap, U, -Z, 0.05f*k, 0.5f));
                        // The collar base ring is deepened to cover the probed body there plus
                        // 0.05.
                        if (!float.IsNaN(cSup)) capRz = Mathf.Max(capRz, (cSup+0.05f)/k);
                    }
                    rings.Insert(9, (cap, Mathf.Lerp(clift,0.1f,0.35f), capRz, 0f));
                    // This runs after the insert, so rings 5-9 are checked: each segment midpoint
                    // that hits the body pushes both its end rings out to the support plus 0.05.
                    if (b.HasSurf) for (int i=5;i<=8;i++) {
                        var seg = Vector3.Lerp(rings[i].c, rings[i+1].c, 0.5f);
                        float rSup = Mathf.Max(Support(b, seg, U, Z, 0.05f*k, 0.5f), Support(b, seg, U, -Z, 0.05f*k, 0.5f));
                        if (!float.IsNaN(rSup)) { var ri=rings[i]; rings[i]=(ri.c, ri.rx, Mathf.Max(ri.rz,(rSup+0.05f)/k), ri.fold);
                            var ri1=rings[i+1]; rings[i+1]=(ri1.c, ri1.rx, Mathf.Max(ri1.rz,(rSup+0.05f)/k), ri1.fold); }
                    }
                }
            }
            // The skirt is moved forward by 0.05k (the hip ring by half that); linen includes the
            // hip ring.
            for (int i=0;i<=(fold?4:3);i++) {
                var ring = rings[i];
                // Linen skirts not fitted by the surface path get 20% more depth.
                float bax = fold && i <= 3 && (!b.HasSurf || drag || shrinks) ? 1.2f : 1f;
                rings[i] = (ring.c + Z*((i==4?0.025f:0.05f)*k), ring.rx, ring.rz*bax, ring.fold);
            }
            // The log shows each ring's height above the hips, cloth depth, body support and
            // forward offset, all in k units.
            if (b.HasSurf) { // diag (cloth halfwidth vs body support)
                var dbg = new System.Text.StringBuilder();
                foreach (var ring in rings) dbg.Append(((ring.c.y-hips.y)/k).ToString("0.00")).Append(":cloth ").Append(ring.rz.ToString("0.000"))
                    .Append(" body ").Append((Support(b, ring.c - Z*0f, U, Z, ClothPad*k, 0.6f)/k).ToString("0.000"))
                    .Append(" dz ").Append(((ring.c.z-hips.z)/k).ToString("0.000")).Append(" | ");
                Jotunn.Logger.LogInfo($"RobeFit {s.Id} {b.RacePrefab??"vanilla"} k {k:0.00}: "+dbg);
            }
            // The shared fit lists are rebuilt on every call with one world-size entry per ring;
            // without a surface the body entries are NaN.
            FitCloth.Clear(); FitBody.Clear(); PatchDevMax = 0f;
            foreach (var ring in rings) {
                FitCloth.Add(ring.rz*k);
                FitBody.Add(b.HasSurf ? Mathf.Max(
                    Support(b, ring.c, U, Z, ClothPad*k, 0.6f),
                    Support(b, ring.c, U, -Z, ClothPad*k, 0.6f)) : float.NaN);
            }
            var rings2 = robe.rings = new List<FoldRing>();
            // n rings become 3(n-1)+1 fold rings (12 rings give 34), so rings2[3*i] equals ring i;
            // indices 15 and 16 and the along values below count in these thirds.
            for (int i=0;i<rings.Count-1;i++) // three fold sections per chain segment
                for (int e=0;e<3;e++) {
                    float t = e/3f;
                    var a=rings[i]; var bb=rings[i+1];
                    // Unitless radii become world-size axis vectors here.
                    rings2.Add(new FoldRing { C = Vector3.Lerp(a.c,bb.c,t), X = R*Mathf.Lerp(a.rx,bb.rx,t)*k,
                        Y = Z*Mathf.Lerp(a.rz,bb.rz,t)*k, Fold = Mathf.Lerp(a.fold,bb.fold,t) });
                }
            var last = rings[rings.Count-1];
            rings2.Add(new FoldRing { C = last.c, X = R*last.rx*k, Y = Z*last.rz*k, Fold = last.fold });
            var body = robe.body = new GearMesh();
            foldSharp = 1f;
            // spinePts guides the backseam path; the second output is unused.
            FoldTube(body, grb, rings2, 96, 5, 0.7f, out var spinePts, out _);
            foldSharp = 1f;
            InnerTube(body, new GearMat(shell, 0f,0f,0f, null), rings2, 96, 5, 0.7f, 0.985f);
            body.Path(spinePts, robe.BackseamWidth, hls, 6, false, 1f);
            body.Ball(spinePts[0], 0.009f*k, hls, 8);
            var shell2 = fold ? new GearMat(new Color(0.52f,0.50f,0.46f),0f,0f,0f) : new GearMat(Color.Lerp(shell, s.Trim.C, 0.35f),0f,0.1f,0f);
            // The collar is a short straight tube just around the chest top, closed by a lip
            // torus.
            var brimR = new List<FoldRing> {
                new FoldRing { C = chestT - U*0.004f*k, X = R*0.092f*k, Y = Z*0.078f*k, Fold=0f },
                new FoldRing { C = chestT + U*0.030f*k, X = R*0.092f*k, Y = Z*0.078f*k, Fold=0f }};
            FoldTube(body, shell2, brimR, 40, 1, 0f, out var _bu, out var _bv); InnerTube(body, shell2, brimR, 40, 1, 0f, 0.76f);
            body.Torus(chestT + U*0.030f*k, R*0.082f*k, Z*0.0695f*k, 0.0105f*k, shell2, 40, 6, 0f, Mathf.PI*2, 1f);
            const float alf=0.02f;
            // rings2[15] is ring 5 (Spine) and rings2[16] is a third of the way to Spine1, so this
            // is the length of one fold step, floored at alf.
            var lintStv = rings2[16].C - rings2[15].C;
            // rz15 is the mean radius there, used to turn arc lengths into angles.
            float lintLen=Mathf.Max(alf, lintStv.magnitude), rz15=(rings2[15].X.magnitude+rings2[15].Y.magnitude)*0.5f;
            // The sash height of 0.025k is converted into fold-step units for SashPatch.
            robe.sashH = 0.025f*k / lintLen;
            // spawn is the red submesh that the sash band and both tails paint into.
            int spawn=body.Sub(red);
            robe.PaintPatch(robe.SashPatch, 72, 2, 0.008f, spawn, true);
            const float garage=-0.8f;
            // The knot sits 0.02k off the surface at fold position 15, garage radians around;
            // kBase is slightly further in, for the flattened base.
            Vector3 knotAt = robe.SurfaceAt(15f, garage, out var knot) + knot*0.02f*k; var kBase = knotAt - knot*0.008f*k;
            // ke is horizontal and tangent to the surface, giving the knot's width axis.
            var kRaw = Vector3.Cross(U, knot); var ke = kRaw.normalized;
            body.Ellipsoid(kBase, ke*0.03f*k, U*0.02f*k, knot*0.011f*k, red, 12, -Mathf.PI/2, Mathf.PI/2, 0,0, Mathf.PI*2);
            body.Ellipsoid(knotAt - knot*0.002f*k, ke*0.011f*k, U*0.022f*k, knot*0.013f*k, red, 10, -Mathf.PI/2, Mathf.PI/2, 0,0, Mathf.PI*2);
            for (int end=0; end<2; end++) {
                // The two tails start 0.09 rad either side of the knot and run down 3.4 and 4.6
                // fold steps.
                float an = garage + (end==0?0.09f:-0.09f); float dn = end==0?3.4f:4.6f;
                // Half width as an angle: 0.027k of arc divided by the radius.
                float hw = (end==0 ? 0.027f : 0.030f) * k / rz15;
                float drift = end==0 ? 0.16f : -0.16f;
                // (w,t) maps to (fold position, angle): as t goes from 0 to 1 the tail moves
                // toward the hem, drifts 0.16 rad sideways and tapers to 75% width.
                robe.PaintPatch((w,t)=>new Vector2(15f - t*dn, an + drift*t + (w-0.5f)*2f*hw*(1f-0.25f*t)), 2, 10, 0.011f, spawn, true);
            }
            if (!fold) {
                // The clasp sits at fold position 15, a quarter turn around the tube.
                var silk=robe.SurfaceAt(15f, Mathf.PI/2, out var gN);
                // The gem is drawn only when its colour has nonzero alpha; the ring is drawn
                // either way.
                if (s.Gem.C.a>0) { body.Gem(silk+gN*0.016f*k, gN, 0.013f*k, s.Gem); body.Torus(silk+gN*0.012f*k, R*0.016f*k, U*0.016f*k, 0.0035f*k, s.Clasp, 16, 5, 0f, Mathf.PI*2, 1f); }
                else body.Torus(silk+gN*0.012f*k, R*0.016f*k, U*0.016f*k, 0.0035f*k, s.Clasp, 16, 5, 0f, Mathf.PI*2, 1f);
                var hemC = chestT - Z*0.075f*k + U*0f;
                // A flattened half-ellipsoid behind the chest top, with a half-torus rim around
                // the back of the collar opening.
                body.Ellipsoid(hemC - U*0.02f*k, R*0.075f*k, U*0.05f*k, Z*ClothPad*k, grb, 16, -Mathf.PI/2, Mathf.PI/2, 0,0, Mathf.PI*2, false);
                body.Torus(chestT - Z*0.02f*k, R*0.092f*k, -Z*0.078f*k, 0.014f*k, grb, 20, 8, -0.20f, Mathf.PI + 0.2f, 1f);
            }
            // Each patch colour gets its own material and submesh; the piping and cord colours are
            // shared.
            var palette = new[] { new Color(0.62f,0.50f,0.28f), new Color(0.30f,0.45f,0.48f),
                new Color(0.55f,0.28f,0.20f), new Color(0.38f,0.45f,0.28f), new Color(0.42f,0.28f,0.40f), new Color(0.32f,0.4f,0.55f) };
            var pings = new GearMat[palette.Length]; var psubs = new int[palette.Length];
            for (int i=0;i<palette.Length;i++) { pings[i] = new GearMat(palette[i]); psubs[i]=body.Sub(pings[i]); }
            var piping = new GearMat(new Color(0.86f,0.8f,0.64f));
            var cord = new GearMat(new Color(0.3f,0.24f,0.17f), 0f, 0f, 0f);
            // Four patch rows given as fold positions, widths in k, angle offsets and half arcs in
            // degrees.
            var along = new[] {2.6f, 6.3f, 8.8f, 20.5f};
            var wid = new[] {0.12f, 0.10f, 0.065f, 0.085f};
            var offA = new[] {0f, 10f, -8f, 4f};
            var halfA = new[] {80f, 80f, 74f,50f};
            // The loop runs only for linen: two bands at 90° and 262°, each with four patches
            // split into two pieces, for sixteen pieces in total.
            for (int band=0; band<(fold?2:0); band++) for (int p=0;p<4;p++) {
                int ri = Mathf.Clamp((int)along[p],0,rings2.Count-2);
                float rr = Mathf.Max(0.02f,(rings2[ri+1].C-rings2[ri].C).magnitude);
                // The painting radius is the mean radius plus 12%, so patches sit over the folds.
                float stickR = (rings2[ri].X.magnitude + rings2[ri].Y.magnitude)*0.5f*1.12f;
                float cLon = (band==0?90f:262f)+offA[p];
                // Arc length in world units: a half angle of 80° at radius 0.2 gives 0.279.
                float arc = halfA[p]*Mathf.Deg2Rad*stickR;
                float gap = 0.06f*k, run = arc - gap;
                // The run after the 0.06k gap is split 44/56 or 50/50, alternating by row and
                // band.
                float lenA = run*(0.44f + 0.06f*((p+band)%2)), lenB = run - lenA;
                float lon0 = cLon*Mathf.Deg2Rad - arc/stickR*0.5f;
                for (int e=0;e<2;e++) {
                    // Colours cycle through the six: p=1, band=1, e=0 gives 5.
                    int col = (p*2 + band*3 + e)%6;
                    float len = e==0 ? lenA : lenB;
                    float w = wid[p]*(e==0?0.92f:1.08f);
                    float ph = along[p] + (e==0?0.25f:-0.3f);
                    // The piece's centre arc position is turned back into an angle from the arc
                    // start.
                    float cen = lon0 + (e==0 ? lenA*0.5f : lenA+gap+lenB*0.5f)/stickR;
                    // da is the angular span; dh is the width in fold steps, found by dividing
                    // world width by segment length.
                    float da = len/stickR, dh = w*k/rr;
                    Func<float,float,Vector2> patch = (sv,tv) => new Vector2(ph + (tv-0.5f)*dh, cen + (sv-0.5f)*da);
                    robe.PaintPatch(patch, 12, 10, 0.0035f, psubs[col], false);
                    // Three nested outlines: the dark cord just outside the patch, the coloured
                    // band inside it, and the piping further in.
                    body.Path(robe.PatchOutline(patch, 1.07f, 0.0012f), robe.CordWidth, cord, 4, false, 1f);
                    body.Path(robe.PatchOutline(patch, 0.98f, 0.0045f), robe.BandWidth, pings[col], 5, false, 1f);
                    body.Path(robe.PatchOutline(patch, 0.86f, 0.0055f), robe.PipingWidth, piping, 4, false, 1f);
                }
            }
            Put(d, b, "Spine", "chest", body);
            // side -1 is left and +1 is right; its sign also mirrors the sleeve fold phase.
            for (int side=-1; side<=1; side+=2) {
                var P = side<0 ? "Left" : "Right";
                var sh = b.P($"{P}Shoulder"); var am=b.P($"{P}Arm"); var fa=b.P($"{P}ForeArm"); var hd=b.P($"{P}Hand");
                var spawnP = spikeOn ? sh + U*(0.01f*k) : Vector3.Lerp(sh,am,0.55f);
                // Five control points run from the shoulder to near the hand, with a width (pkW)
                // and a fold depth (pkD) per point.
                var pts = new[]{ spawnP, am, Vector3.Lerp(am,fa,0.55f), fa, Vector3.Lerp(fa,hd,0.85f) };
                var pkW = new[]{ spikeOn?0.115f:0.066f, spikeOn?0.105f:0.07f, 0.074f, 0.08f, 0.125f };
                var pkD = new[]{ 0f,0f,0.01f,0.03f,0.1f };
                for (int blade=0; blade<2; blade++) {
                    // The sleeve is split into two overlapping blades: the upper one uses points
                    // 0-3 and gets 10 rings, the lower one uses points 2-4 and gets 7.
                    var pp = new List<FoldRing>(); int from = blade==0 ? 0 : 2, to = blade==0 ? 3 : 4;
                    for (int i=from; i<=to; i++) for (int e=0;e<(i==to?1:3);e++) {
                        float t=e/3f; var i0=i; var i1=Mathf.Min(4,i+1);
                        var C = Vector3.Lerp(pts[i0],pts[i1],t);
                        var lonDir = pts[Mathf.Min(4,i+1)]-pts[Mathf.Max(0,i)]; if (i==4) lonDir=pts[4]-pts[3]; lonDir.Normalize();
                        // The ring frame is perpendicular to the arm; Z replaces U when the arm
                        // points straight up or down.
                        var x = Vector3.Cross(lonDir,U); if (x.sqrMagnitude<0.0001f) x = Vector3.Cross(lonDir,Z); x.Normalize();
                        var y = Vector3.Cross(lonDir,x);
                        float ax = Mathf.Lerp(pkW[i0],pkW[i1],t)*k;
                        // Both blades are narrowed 3% where they overlap, between points 2 and 3.
                        float pinch = blade==0 && i>=2 || blade==1 && i<3 ? 0.97f : 1f;
                        pp.Add(new FoldRing { C=C, X=x*ax*pinch, Y=y*ax*pinch, Fold=Mathf.Lerp(pkD[i0],pkD[i1],t) });
                    }
                    // Without spike room, the upper blade's first ring is pulled 45% toward the
                    // shoulder, dropped 0.045k and shrunk 15%.
                    if (blade==0 && pp.Count>1 && !spikeOn)
                        { var p0=pp[0]; p0.C=Vector3.Lerp(p0.C,sh,0.45f)-U*0.045f*k; p0.X*=0.85f; p0.Y*=0.85f; pp[0]=p0; }
                    var pm = new GearMesh(); FoldTube(pm, grb, pp, 22, 7, side*0.5f, out _, out var pHem);
                    if (blade==1) {
                        // The cuff liner follows the hem ring, pulled 0.5% toward its centroid so
                        // that it sits just inside the edge.
                        var centre = Vector3.zero;
                        foreach (var v in pHem) centre += v;
                        centre /= pHem.Count;
                        var liner = new List<Vector3>();
                        foreach (var v in pHem) liner.Add(centre + (v-centre)*0.995f);
                        InnerTube(pm, new GearMat(fold ? new Color(0.3f,0.27f,0.23f) : shell, 0f,0f,0f, null), pp, 22, 7, side*0.5f, 0.955f);
                        pm.Path(liner, robe.LinerWidth, hls, 6, false, 1f);
                        pm.Ball(liner[0], 0.0085f*k, hls, 8);
                    }
                    // The upper blade is attached to the Arm bone and the lower one to the ForeArm
                    // bone.
                    Put(d, b, P + (blade==0 ? "Arm" : "ForeArm"), "chest", pm);
                }
            }
        }
    }
}
