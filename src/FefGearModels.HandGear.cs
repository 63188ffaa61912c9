/*
 * Builds procedural gear meshes for the hands: gloves (palm shell, forearm cuff and separate
 * finger segments), bracers on the forearm, and a ring on the right hand. Each builder reads bone
 * positions and optional per-bone surface points from the GearBody, shapes the mesh in the bone's
 * local frame, and registers it with the GearDesign under a bone name and slot, multiplied by a
 * per-slot tune matrix. Left-side parts get a pushed X-mirror first, so all shapes are authored
 * for the right side. Where surface points exist, a measured cross-section rescales or shifts the
 * mesh to the actual limb. RingOn depends on FitFinger having just written the shared FitInfo,
 * which it folds into RingInfo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefGearModels
    {
        /// <summary>
        /// Dresses one hand with three kinds of mesh: a palm mesh on the hand bone, a cuff on the
        /// forearm bone, and one mesh per existing finger segment. The id picks materials and a few
        /// style flags, and any unrecognised id falls to the default leather glove.
        /// </summary>
        private static void Glove(GearDesign d, GearBody b, string id, bool left)
        {
            float K = b.K; string s = b.Side(left);
            // fingerR is the base finger-segment radius before the per-finger and per-joint
            // factors; spike scales the palm and cuff cross-sections and is only changed for the
            // gauntlets.
            GearMat palm, finger, trim; float fingerR = 0.0105f * K; float spike = 1f;
            // fist marks the gauntlet style and is unrelated to whether the hand is posed
            // clenched; knit and plain select the extra detailing blocks below.
            bool fist = false, knit = false, plain = false;
            switch (id)
            {
                case "GauntletsOgrePower":
                    palm = GearMat.Metal_(GearMat.Iron, 0.5f); finger = GearMat.Metal_(new Color(0.35f, 0.33f, 0.32f), 0.45f);
                    trim = new GearMat(GearMat.Bone, 0f, 0.5f, 0f); fingerR = 0.0125f * K; spike = WrapSpike; fist = true; break;
                case "GlovesSwimmingClimbing":
                    palm = GearMat.Suede(new Color(0.16f, 0.42f, 0.38f)); finger = GearMat.Suede(new Color(0.10f, 0.30f, 0.28f));
                    trim = GearMat.Leather(new Color(0.08f, 0.1f, 0.1f)); knit = true; break;
                case "GlovesThievery":
                    // This case fills all three materials through out parameters, so the switch
                    // still assigns palm, finger and trim on every path.
                    FefPotionModels.ThieveryMatsF710(out palm, out finger, out trim); break;
                default:
                    palm = GearMat.Leather(new Color(0.45f, 0.3f, 0.18f)); finger = GearMat.Leather(new Color(0.34f, 0.22f, 0.13f));
                    trim = GearMat.Metal_(GearMat.Steel, 0.65f); plain = true; break;
            }
            // Mirroring in X lets every offset below be written for the right hand only.
            Matrix4x4 mir = left ? Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)) : Matrix4x4.identity;
            float palmLen = (b.P(s + "HandMiddle1") - b.P(s + "Hand")).magnitude;
            // When the hand is posed as a fist, the knuckle length replaces the
            // wrist-to-middle-finger distance, shortened to 92% so the shell stays inside the
            // fist.
            bool clenched = b.Fist(left, out float fistLen);
            if (clenched) palmLen = fistLen * 0.92f;
            GearMesh g = new GearMesh(); g.Push(mir);
            // A surface section at mid-palm rescales the palm so that the measured half-widths
            // plus 0.006K match the modelled ones. For example, with K=1, spike=1 and rx=0.040,
            // the factor is 0.046/0.046 = 1, leaving the width unchanged. The clamps stop a noisy
            // section from shrinking the palm below 70% or swelling it past 2.5x or 3x.
            if (b.HasSurf && b.Section(GearBody.AlongZ(b.Hand(left)), palmLen * 0.5f, palmLen * 0.4f, 0.1f * K,
                out Vector3 rp, out float rx, out float ry))
                g.Push(Matrix4x4.Translate(new Vector3(left ? -rp.x : rp.x, -rp.z, 0f))
                     * Matrix4x4.Scale(new Vector3(
                        Mathf.Clamp((rx + 0.006f * K) / (0.046f * K * spike), 0.7f, 2.5f),
                        Mathf.Clamp((ry + 0.006f * K) / (FollowCap * K * spike), 0.7f, 3f), 1f)));
            g.Ellipsoid(new Vector3(0, 0.002f * K, palmLen * 0.5f),
                Vector3.right * 0.046f * K * spike, Vector3.up * FollowCap * K * spike, Vector3.forward * palmLen * 0.62f, palm, 14);
            if (fist)
            {
                // Open armour shell over the back of the hand for the gauntlets, covering 5% to
                // 95% of the palm length.
                g.Shell(new Vector3(0, -0.004f * K, 0), Vector3.forward, Vector3.right * 0.050f * K, Vector3.up * 0.030f * K,
                    palmLen * 0.05f, palmLen * 0.95f, 0.25f, 2.8915927f, 0.004f * K, palm, 10);
                for (int i = 0; i < 4; i++)
                {
                    // Four knuckle studs spread evenly from x=+0.03K to -0.03K (0.03, 0.01, -0.01,
                    // -0.03), each a short tube pointing up and slightly forward.
                    Vector3 o = new Vector3(Mathf.Lerp(0.03f, -0.03f, i / 3f) * K, 0.026f * K, palmLen * 0.95f);
                    g.Tube(o, o + new Vector3(0, 0.016f * K, 0.004f * K), 0.006f * K, 0.0005f, trim, 6);
                }
            }
            if (plain)
                for (int i = 0; i < 4; i++)
                {
                    // Four finger ridges across the back of the hand, each with seven small boxes
                    // spaced every 10% of palm length from 18% to 78%.
                    float x = Mathf.Lerp(-0.026f, 0.026f, i / 3f) * K;
                    g.Tube(new Vector3(x, 0.0205f * K, palmLen * 0.12f), new Vector3(x, 0.0215f * K, palmLen * 0.88f), 0.0026f * K, 0.0022f * K, finger, 6);
                    for (int j = 0; j < 7; j++) g.Box(new Vector3(x, 0.0225f * K, palmLen * (0.18f + j * 0.10f)), new Vector3(0.007f * K, 0.0012f * K, 0.0018f * K), trim);
                }
            // A row of four knuckle balls at 93% of the palm length for the plain glove.
            if (plain)
                for (int i = 0; i < 4; i++)
                    g.Ball(new Vector3(Mathf.Lerp(-0.030f, 0.030f, i / 3f) * K, 0.022f * K, palmLen * 0.93f), 0.0058f * K, trim);
            if (knit)
            {
                for (int r = 0; r < 3; r++)
                {
                    // Three fins are spread from y=0.024K down to -0.016K, and that value is
                    // passed as the plate's x coordinate, offset by -0.010K.
                    float y = Mathf.Lerp(0.024f, -0.016f, r / 2f) * K;
                    var pts = new List<Vector2> { new Vector2(FrontFitGap, 0f), new Vector2(0.008f, 0f),
                        new Vector2(0.003f, 0.026f), new Vector2(-0.003f, 0.026f) }.Scale(K);
                    g.Plate(pts, new Vector3(y - 0.010f * K, 0, palmLen * 0.92f), Vector3.right, Vector3.forward, 0.0025f * K, finger);
                }
                for (int i = 0; i < 4; i++)
                {
                    // i%2 alternates x between -0.024K and +0.024K, and i<2 chooses 30% or 70% of
                    // the palm, giving a 2x2 grid of studs on the underside.
                    float x = Mathf.Lerp(-0.024f, 0.024f, i % 2) * K;
                    g.Cabochon(new Vector3(x, -0.017f * K, palmLen * (i < 2 ? 0.30f : 0.70f)), Vector3.down, WrapBand * K, WrapBand * K, 0.004f * K, trim, 8);
                }
            }
            if (id == "GlovesThievery") FefPotionModels.ThieveryHandF710(g, palmLen, K);
            d.Add(s + "Hand", "hand", b.Hand(left) * FefGearTune.Get("hand"), g);
            GearMesh u = new GearMesh(); u.Push(mir);
            // Cuff fit works like the palm fit, but from a section of the forearm near the wrist
            // with a 0.008K margin.
            if (b.HasSurf && b.Section(GearBody.AlongZ(b.Forearm(left)), -0.035f * K, 0.03f * K, 0.120f * K,
                out Vector3 rw, out float wx, out float wy))
                u.Push(Matrix4x4.Translate(new Vector3((left ? -rw.x : rw.x), -rw.z, 0f))
                     * Matrix4x4.Scale(new Vector3(
                        Mathf.Clamp((wx + 0.008f * K) / (0.040f * K * spike), 0.7f, 2.5f),
                        Mathf.Clamp((wy + 0.008f * K) / (0.030f * K * spike), 0.7f, 3f), 1f)));
            // The cuff rim flares most for the gauntlets (1.45), less for the id
            // GlovesMissileSnaring (1.3), and slightly for the rest (1.1).
            float flare = fist ? 1.45f : id == "GlovesMissileSnaring" ? 1.3f : 1.1f;
            var rim = new GearMesh.Ring(new Vector3(0, 0, -0.085f * K), Vector3.right * 0.044f * K * flare, Vector3.up * 0.040f * K * flare, 0f);
            var band = new GearMesh.Ring(new Vector3(0, 0, WrapBand * K), Vector3.right * 0.040f * K * spike, Vector3.up * 0.026f * K * spike, 0f);
            // The top ring is 92% of the band, so the cuff narrows slightly past the wrist band.
            var top = new GearMesh.Ring(new Vector3(0, 0, 0.045f * K), band.X * 0.92f, band.Y * 0.92f, 0f);
            // The outer cuff is lofted through the rim, an intermediate ring 55% of the way to the
            // band, then the band and the top.
            u.Loft(new[] { rim, new GearMesh.Ring(Vector3.Lerp(rim.C, band.C, 0.55f), Vector3.Lerp(rim.X, band.X, 0.55f), Vector3.Lerp(rim.Y, band.Y, 0.55f), 0f), band, top },
                finger, 16, false, false, 0f, Mathf.PI * 2f, false, null);
            u.Loft(new[] { new GearMesh.Ring(rim.C, rim.X * 0.9f, rim.Y * 0.9f, 0f), new GearMesh.Ring(rim.C + Vector3.forward * FollowCap * K, rim.X * 0.85f, rim.Y * 0.85f, 0f) },
                finger, 16, false, false, 0f, Mathf.PI * 2f, true, null);
            // The rim bead uses the palm material on gauntlets, otherwise trim when its Metal
            // value exceeds 0.5, else the finger material.
            u.Torus(rim.C, rim.X, rim.Y, 0.004f * K, fist ? palm : trim.Metal > 0.5f ? trim : finger, 24, 5);
            {
                float t = 0.14f;
                Vector3 c = Vector3.Lerp(rim.C, band.C, t);
                Vector3 axX = Vector3.Lerp(rim.X, band.X, t);
                Vector3 axY = Vector3.Lerp(rim.Y, band.Y, t);
                // There are 18 boxes, one every 20 degrees, on the ring 14% of the way from rim to
                // band, pulled to 99% of its radius so they sit into the surface.
                const int cabN = 18;
                for (int i = 0; i < cabN; i++)
                {
                    float phi = i * Mathf.PI * 2f / cabN;
                    u.Box(c + axX * Mathf.Cos(phi) * 0.99f + axY * Mathf.Sin(phi) * 0.99f,
                        new Vector3(0.006f * K, 0.006f * K, 0.011f * K), trim);
                }
            }
            // A second bead sits at 16%, just above the box ring, and uses the same material rule
            // as the rim bead.
            u.Torus(Vector3.Lerp(rim.C, band.C, 0.16f),
                Vector3.Lerp(rim.X, band.X, 0.16f),
                Vector3.Lerp(rim.Y, band.Y, 0.16f),
                0.0045f * K, trim.Metal > 0.5f ? trim : finger, 24, 5);
            // Gauntlets get three extra bands at 30%, 55% and 80% toward the band, enlarged 2% to
            // stay outside the cuff surface.
            if (fist)
                for (int i = 0; i < 3; i++)
                    u.Torus(Vector3.Lerp(rim.C, band.C, 0.3f + i * 0.25f),
                        Vector3.Lerp(rim.X, band.X, 0.3f + i * 0.25f) * 1.02f,
                        Vector3.Lerp(rim.Y, band.Y, 0.3f + i * 0.25f) * 1.02f,
                        0.003f * K, palm, 24, 4);
            d.Add(s + "ForeArm", "forearm", b.Forearm(left) * FefGearTune.Get("forearm"), u);
            // Fingers are only dressed individually when the pose is open, and any segment whose
            // bone is absent is skipped.
            if (!clenched)
                foreach (string f in Fingers)
                    for (int k = 1; k <= 3; k++)
                    {
                        string bn = s + "Hand" + f + k; if (!b.Has(bn)) continue;
                        Matrix4x4 fm = b.Finger(left, f, k, out float len);
                        // The thumb is 15% thicker and the pinky 18% thinner, and each joint past
                        // the first loses 10%. For example, the third thumb segment is
                        // fingerR*1.15*0.8 = 0.00966K.
                        float r = (f == "Thumb" ? fingerR * 1.15f : f == "Pinky" ? fingerR * 0.82f : fingerR) * (1f - 0.1f * (k - 1));
                        if (b.HasSurf)
                        {
                            // The surface probe can only enlarge the radius, and only accepts a
                            // positive, non-NaN distance below 0.04K.
                            float req = b.Reach(fm, new Vector3(0f, 0f, len * 0.5f), Vector3.up, 0.005f * K, 0.95f);
                            if (!float.IsNaN(req) && req > 0f && req < 0.04f * K) r = Mathf.Max(r, req + 0.0035f * K);
                        }
                        GearMesh fg = new GearMesh(); fg.Push(mir);
                        // Segments start 0.4r behind the joint and, except for the tip, run 2%
                        // past the segment length so neighbouring segments overlap without gaps.
                        fg.Tube(new Vector3(0, 0, -r * 0.4f), new Vector3(0, 0, len * (k == 3 ? 0.95f : 1.02f)), r, r * 0.94f, palm, 10, k != 3);
                        fg.Ellipsoid(Vector3.zero, Vector3.right * r * 1.03f, Vector3.up * r * 1.03f, Vector3.forward * r * 1.03f, palm, 10);
                        if (k == 3) fg.Ellipsoid(new Vector3(0, 0, len * 0.95f), Vector3.right * r * 0.94f, Vector3.up * r * 0.90f, Vector3.forward * r * 1.1f, palm, 10, 0, 1.5707964f);
                        if (!fist) fg.Torus(new Vector3(0, 0, len * 0.12f), Vector3.right * r * 1.08f, Vector3.up * r * 1.08f, 0.0016f * K, trim, 10, 4);
                        // On gauntlets each segment gets an armour shell in place of the trim
                        // band.
                        if (fist) fg.Shell(Vector3.zero, Vector3.forward, Vector3.right * r * WrapSpike, Vector3.up * r * WrapSpike, 0f, len * 0.90f, 0.3f, 2.8415928f, 0.002f * K, palm, 8);
                        d.Add(bn, "finger", fm * FefGearTune.Get("finger"), fg);
                    }
        }

        /// <summary>
        /// Adds a single forearm mesh: an open shell spanning 10% to 86% of the forearm length
        /// behind the origin, with trim beads at both ends. It is leather lacing and a pad for
        /// BracersArchery, and metal with a spine and gem otherwise.
        /// </summary>
        private static void Bracer(GearDesign d, GearBody b, string id, bool left)
        {
            float K = b.K; string s = b.Side(left);
            float L = (b.P(s + "Hand") - b.P(s + "ForeArm")).magnitude;
            GearMesh g = new GearMesh(); if (left) g.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
            bool leather = id == "BracersArchery";
            GearMat band = leather ? GearMat.Leather(new Color(0.48f, 0.31f, 0.17f)) : GearMat.Metal_(new Color(0.32f, 0.45f, 0.78f), 0.7f);
            GearMat trim = leather ? GearMat.Leather(new Color(0.25f, 0.15f, 0.08f)) : GearMat.Metal_(GearMat.Silver, 0.65f);
            // Default radii and a 0.84 taper from the D end to the E end are used when no surface
            // fit is available.
            float zD = -L * 0.86f, zE = -L * 0.10f, rD = 0.046f * K, rE = 0.040f * K, taper = 0.84f;
            if (b.HasSurf)
            {
                // one section near each end of the bracer, fitted to the forearm surface
                Matrix4x4 arm = GearBody.AlongZ(b.Forearm(left));
                if (b.Section(arm, zD * 0.92f, 0.030f * K, 0.130f * K, out Vector3 pD, out float aD, out float bD)
                    && b.Section(arm, zE * 1.6f, 0.025f * K, 0.12f * K, out Vector3 pE, out float aE, out float bE))
                {
                    // Both radii come from the D section, and the taper is the ratio of mean radii
                    // E over D. For example, aD=0.04, bD=0.03, aE=0.03, bE=0.02 and ofs=0.007 give
                    // 0.032/0.042 ≈ 0.76, kept within 0.6 to 1.1.
                    float ofs = 0.007f * K; rD = aD + ofs; rE = bD + ofs;
                    taper = Mathf.Clamp(((aE + bE) * 0.5f + ofs) / ((aD + bD) * 0.5f + ofs), 0.6f, 1.1f);
                    Vector3 cen = (pD + pE) * 0.5f;
                    g.Push(Matrix4x4.Translate(new Vector3((left ? -cen.x : cen.x), -cen.z, 0f)));
                }
            }
            // The shell covers angles from th to tw, with x=cos and y=sin as the laces below use
            // them. Leather spans π+1.2 radians and leaves a gap of about 1.94 radians centred on
            // -Y, while metal spans π+2.4 and leaves about 0.74.
            float th = leather ? -0.6f : -1.2f, tw = leather ? 3.741593f : 4.341593f;
            g.Shell(Vector3.zero, Vector3.forward, Vector3.right * rD, Vector3.up * rE, zD, zE, th, tw, 0.004f * K, band, 16, taper);
            g.Torus(new Vector3(0, 0, zD), Vector3.right * (rD + 0.002f * K), Vector3.up * (rE + 0.002f * K), 0.003f * K, trim, 24, 5, th, tw);
            g.Torus(new Vector3(0, 0, zE), Vector3.right * (rD * taper + 0.002f * K), Vector3.up * (rE * taper + 0.002f * K), 0.003f * K, trim, 24, 5, th, tw);
            if (leather)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five laces sit at fractions 0.1, 0.3, 0.5, 0.7 and 0.9 of the span, each
                    // crossing from one shell edge to the other and advancing 6% of L, with the
                    // radius scaled by the local taper.
                    float z = Mathf.Lerp(zD, zE, (i + 0.5f) / 5f), c = Mathf.Lerp(1f, taper, (i + 0.5f) / 5f);
                    Vector3 a0 = new Vector3(Mathf.Cos(th) * rD * c, Mathf.Sin(th) * rE * c, z);
                    Vector3 a1 = new Vector3(Mathf.Cos(tw) * rD * c, Mathf.Sin(tw) * rE * c, z + L * 0.06f);
                    g.Tube(a0, a1, 0.0018f * K, 0.0018f * K, trim, 5);
                }
                var pad = new List<Vector2> { new Vector2(0f, 0.05f), new Vector2(0.014f, 0.03f),
                    new Vector2(0.016f, -0.01f), new Vector2(0.006f, -0.03f),
                    new Vector2(-0.006f, -0.03f), new Vector2(-0.016f, -0.01f), new Vector2(-0.014f, 0.03f) };
                // The pad sits just above the top of the shell at the middle of its length.
                Vector3 pc = new Vector3(0, rE + 0.003f * K, (zD + zE) * 0.5f);
                g.Plate(pad.Scale(K), pc, Vector3.right, Vector3.forward, 0.003f * K, new GearMat(new Color(0.85f, 0.82f, 0.74f), 0f, 0.3f));
                g.Tube(pc + new Vector3(0, 0.002f * K, -0.04f * K), pc + new Vector3(0, 0.002f * K, 0.055f * K), 0.0018f * K, 0.0018f * K, trim, 5);
            }
            else
            {
                g.Tube(new Vector3(0, rE + 0.001f * K, zD + 0.01f * K), new Vector3(0, rE * taper + 0.001f * K, zE - 0.01f * K), 0.004f * K, 0.003f * K, trim, 6);
                var pad = new List<Vector2> { new Vector2(-0.016f, 0.016f), new Vector2(0.016f, 0.016f),
                    new Vector2(0.014f, -0.006f), new Vector2(0f, -0.022f), new Vector2(-0.014f, -0.006f) };
                // Plate height uses the mean of the end heights rE and rE*taper, so it rests on
                // the tapered shell at mid-length.
                Vector3 pc = new Vector3(0, rE * (1f + taper) * 0.5f + 0.004f * K, (zD + zE) * 0.5f);
                g.Plate(pad.Scale(K), pc, Vector3.right, Vector3.forward, 0.004f * K, trim, true);
                g.Gem(pc + Vector3.up * 0.003f * K, Vector3.up, 0.008f * K,
                    GearMat.Gem(new Color(0.3f, 0.55f, 1f), 0.9f));
            }
            d.Add(s + "ForeArm", "forearm", b.Forearm(left) * FefGearTune.Get("forearm"), g);
        }

        /// <summary>
        /// Places the ring on the right hand. It tries a surface fit on the ring finger, then the
        /// middle finger, then a knuckle placement if the hand is clenched, then the proximal
        /// segment of an available finger, and finally a fixed offset from the hand.
        /// </summary>
        internal static void RingOn(GearDesign d, GearBody b, string id)
        {
            float K = b.K;
            // Clearing fitFinger in the first two branches stops the later finger-segment branch
            // from being used.
            string fitFinger = b.Has("RightHandRing1") ? "Ring" : b.Has("RightHandMiddle1") ? "Middle" : null;
            Matrix4x4 frame; string bone;
            float Rout = 0f;
            // The middle finger is tried only when the ring-finger fit fails, so FitInfo holds the
            // result of the last attempt: details of the successful fit, or empty if both fail.
            bool ringFit = FitFinger(b, "RightHandRing1", out frame, out Rout);
            if (ringFit || FitFinger(b, "RightHandMiddle1", out frame, out Rout))
            {
                // The bone follows which finger was fitted, and falls back to the hand
                // bone when that bone is absent.
                bone = ringFit ? "RightHandRing1" : "RightHandMiddle1";
                if (!b.Has(bone)) bone = "RightHand";
                fitFinger = null;
            }
            else if (b.Fist(false, out float fL))
            {
                // the right fist: the ring sits over the knuckles
                Matrix4x4 hand = b.Hand(false);
                // Without a usable section, the default half-width 0.045K and a centred x are
                // kept.
                float planeR = 0.045f * K, planeX = 0f;
                if (b.Section(GearBody.AlongZ(hand), fL - 0.03f * K, 0.015f * K, 0.1f * K, out Vector3 pc, out float pA, out float pB))
                {
                    planeR = pA; planeX = pc.x;
                }
                // The ring is shifted 30% of the half-width sideways from the section centre, and
                // its height comes from probing upward, falling back to FollowCap*K on a miss.
                float bx = planeX + 0.30f * planeR;
                float gProbe = b.Reach(hand, new Vector3(bx, 0f, fL - FollowCap * K), Vector3.up,
                    WrapBand * K, 0.98f);
                if (float.IsNaN(gProbe)) gProbe = FollowCap * K;
                // The fixed radius here means the later surface-based radius probe is skipped.
                Rout = 0.0155f * K;
                // A 90° turn about X makes the ring's own z axis point along the hand's negative y
                // axis.
                frame = hand * Matrix4x4.Translate(new Vector3(bx, gProbe - 0.032f * K, fL - Rout + 0.002f * K))
                             * Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f));
                bone = "RightHand"; fitFinger = null;
            }
            else if (fitFinger != null)
            {
                // The frame sits 42% along the first segment of the fitted finger.
                frame = b.Finger(false, fitFinger, 1, out float proxLen) * Matrix4x4.Translate(new Vector3(0f, 0f, proxLen * 0.42f));
                bone = "RightHand" + fitFinger + "1";
            }
            else
            {
                frame = b.Hand(false) * Matrix4x4.Translate(new Vector3(-0.012f * K, 0f, 0.09f * K));
                bone = "RightHand";
            }
            GearMesh m = new GearMesh();
            // Fitted branches supply Rout, and otherwise 0.0105K is used, refined by a probe only
            // when surface data exists.
            float R = Rout > 0f ? Rout : 0.0105f * K;
            if (b.HasSurf && Rout <= 0f)
            {
                float r = b.Reach(frame, Vector3.zero, Vector3.up, 0.005f * K, 0.95f);
                // The accepted probe distance gains 0.003K clearance and is clamped to 0.008K to
                // 0.04K.
                if (!float.IsNaN(r) && r > 0f && r < 0.04f * K) R = Mathf.Clamp(r + 0.003f * K, 0.008f * K, 0.04f * K);
            }
            // When WornRingMesh does not build this id, the generic ring is used and all of its
            // materials are converted to plain.
            if (!FefPotionModels.WornRingMesh(m, id, K, R))
            {
                RingMesh(m, id, K, R); for (int i = 0; i < m.Mats.Count; i++) m.Mats[i] = m.Mats[i].AsPlain();
            }
            d.Add(bone, "ring", frame * FefGearTune.Get("ring"), m);
            // The diagnostic string gives the radius in units of K, the frame position from its
            // translation column, and the ring-finger point count.
            RingInfo = "ring on " + bone + FitInfo + ", R " + (R / K).ToString("0.0000") + "k, at " + ((Vector3)frame.GetColumn(3)).ToString("F3") +
                (b.BoneSurf.TryGetValue("RightHandRing1", out _) ? ", ring-finger points " + b.BoneSurf["RightHandRing1"].Length : ", no ring-finger points");
        }

        // Fits a ring frame and radius to the surface points of a finger's first segment.
        static bool FitFinger(GearBody b, string bone, out Matrix4x4 frame, out float R)
        {
            // Outputs and FitInfo are reset first, so every failed return leaves an identity
            // frame, zero radius and empty info.
            frame = Matrix4x4.identity; R = 0f; FitInfo = "";
            float K = b.K;
            if (!b.BoneSurf.TryGetValue(bone, out Vector3[] pts) || pts.Length < 20 || !b.Has(bone)) return false;
            // The next segment's name is made by replacing the trailing digit with 2, for example
            // RightHandRing1 becoming RightHandRing2. Without that bone, the hand-to-bone
            // direction stands in for the axis.
            string child = bone.Substring(0, bone.Length - 1) + "2";
            Vector3 bp = b.P(bone); Vector3 bc = b.Has(child) ? b.P(child) - bp : bp - b.P("RightHand");
            float L = bc.magnitude; if (L < 0.005f * K) return false;
            Vector3 axis = bc / L;
            // The back-of-hand direction is made perpendicular to the finger axis, and if they are
            // nearly parallel a cross with world right is used instead.
            Vector3 dorsal = b.Dorsal(false); dorsal -= Vector3.Dot(dorsal, axis) * axis;
            if (dorsal.sqrMagnitude < 1e-6f) dorsal = Vector3.Cross(axis, Vector3.right);
            dorsal.Normalize();
            Vector3 latN = Vector3.Cross(dorsal, axis);
            var projs = new List<float>();
            var rels = new List<Vector3>();
            float maxR2 = 0.035f * K * 0.035f * K;  // segment points only; the next finger's cloud may overlap
            foreach (Vector3 p in pts)
            {
                Vector3 rel = p - bp; float ap = Vector3.Dot(rel, axis);
                // Only points within 0.01K before to 0.015K past the segment and within 0.035K of
                // the axis are kept.
                if (ap < -0.01f * K || ap > L + 0.015f * K || (rel - axis * ap).sqrMagnitude > maxR2) continue;
                projs.Add(ap); rels.Add(rel);
            }
            if (rels.Count < 12) return false;
            projs.Sort();
            // The 5th and 95th percentiles of axial position bound the segment. With 101 points
            // these are indices 5 and 95, and the start is never placed behind the joint.
            float a0 = Mathf.Max(0f, projs[(int)(0.05f * (projs.Count - 1))]);
            float a1 = projs[(int)(0.95f * (projs.Count - 1))];
            if (a1 - a0 < 0.008f * K) { a0 = 0f; a1 = L; }  // fallback to full span
            // The slice is taken at 45% of the span and is at least 0.005K or 12% of the span on
            // each side.
            float sec = a0 + 0.45f * (a1 - a0);
            float half = Mathf.Max(0.005f * K, 0.12f * (a1 - a0));
            var lat = new List<float>();
            var dor = new List<float>();
            foreach (Vector3 rel in rels)
            {
                if (Mathf.Abs(Vector3.Dot(rel, axis) - sec) > half) continue;
                lat.Add(Vector3.Dot(rel, latN)); dor.Add(Vector3.Dot(rel, dorsal));
            }
            if (lat.Count < 6) return false;
            lat.Sort(); dor.Sort();
            float l5 = lat[(int)(0.05f * (lat.Count - 1))], l95 = lat[(int)(0.95f * (lat.Count - 1))];
            float d5 = dor[(int)(0.05f * (dor.Count - 1))], d98 = dor[(int)(0.98f * (dor.Count - 1))];
            float cl = (l5 + l95) * 0.5f;
            // The radius is half the 5–95% lateral width plus 0.0015K, clamped to 0.007K to
            // 0.030K. For example, a width of 0.017K gives R=0.010K.
            R = Mathf.Clamp((l95 - l5) * 0.5f + 0.0015f * K, 0.007f * K, 0.030f * K);
            // The centre height is the mid-depth, but raised when needed so the ring top clears
            // the 98th-percentile back surface by 0.002K. For example, d5=-0.012, d98=0.006 and
            // R=0.010 give max(-0.003, -0.002) = -0.002.
            float y = Mathf.Max((d5 + d98) * 0.5f, d98 + 0.002f * K - R);
            Vector3 c = bp + axis * sec + latN * cl + dorsal * y;
            frame = GearBody.FrameM(c, axis, dorsal, 1f);
            FitInfo = ", finger " + ((l95 - l5) / K).ToString("0.000") + "k wide x " + ((d98 - d5) / K).ToString("0.000") + "k deep, bone " + (L / K).ToString("0.000") + "k, " + lat.Count + " slice points";
            return true;
        }
    }
}
