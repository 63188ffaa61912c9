/*
 * Builds a ring model into a GearMesh from an item id, a scale factor k and an optional band
 * radius. One switch maps each known id to a band metal, an optional gem material and a "hold"
 * keyword. The hold keyword then picks both how the band is drawn and which decoration is added on
 * top of it. Every size is a fixed constant times k, so the whole ring scales uniformly. Anchor
 * points are derived from the band radius R and the band thickness r, so the top pieces stay
 * seated on a band of any radius.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefGearModels
    {
        static void RingMesh(GearMesh m, string id, float k, float R = -1f)
        {
            // Any R at or below zero, including the default of -1, falls back to 0.0105k.
            if (R <= 0f) R = 0.0105f * k;
            // The band only thickens when R is more than 1.25 times the default. With R = 0.0105k
            // the ratio term is 0.8, so Max picks 1 and r = 0.0019k. With R = 0.021k the term is
            // 1.6, so r = 0.00304k.
            float r = 0.0019f * k * Mathf.Max(1f, R/(0.0105f*k)*0.8f);
            // These defaults apply to any id the switch does not list: silver, no gem and hold
            // "bezel". With no gem, that combination ends in the plain lathe cap of the final
            // else.
            GearMat met = GearMat.Metal_(GearMat.Silver, 0.65f);
            GearMat? gemMat = null;
            string hold = "bezel";
            float gemD = 0.0045f*k;
            switch (id) {
                case "RingProtection": met = GearMat.Metal_(GearMat.Silver,0.65f); hold="shield";
                    gemMat = GearMat.Gem(new Color(0.25f,0.45f,0.95f),0.3f); break;
                case "RingRegeneration": met = GearMat.Metal_(GearMat.Gold,0.65f); hold="vine";
                    gemMat = GearMat.Gem(new Color(0.2f,0.85f,0.35f),0.5f); break;
                case "RingFireResistance": met = GearMat.Metal_(GearMat.Gold,0.65f);
                    gemMat = GearMat.Gem(new Color(1.0f,0.18f,0.1f),0.7f); hold="claws4"; break;
                case "RingColdResistance": met = GearMat.Metal_(GearMat.Silver,0.65f);
                    gemMat = GearMat.Gem(new Color(0.6f,0.88f,1f),0.6f); hold="ice"; break;
                case "RingLightningResistance": met = GearMat.Metal_(GearMat.Gold,0.65f);
                    gemMat = GearMat.Gem(new Color(1f,0.92f,0.35f),0.7f); hold="bolt"; break;
                case "RingPoisonResistance": met = GearMat.Metal_(GearMat.Bronze,0.65f);
                    gemMat = GearMat.Gem(new Color(0.08f,0.55f,0.2f),0.5f); hold="bezel"; break;
                case "RingNecroticResistance": met = GearMat.Metal_(new Color(0.18f,0.18f,0.2f),0.5f);
                    gemMat = GearMat.Gem(new Color(0.42f,0.12f,0.72f),0.5f); hold="claw"; break;
                case "RingFreeAction": met = GearMat.Metal_(GearMat.Steel,0.65f); hold="twist"; break;
                case "RingEvasion": met = GearMat.Metal_(GearMat.Silver,0.65f);
                    gemMat = new GearMat(new Color(0.92f,0.94f,1f),0.1f,0.95f,0.25f); hold="swirl"; break;
                case "RingJumping": met = GearMat.Metal_(GearMat.Copper,0.65f);
                    gemMat = GearMat.Gem(new Color(0.4f,0.8f,0.55f),0.3f); hold="wings"; break;
                case "RingSwimming": met = GearMat.Metal_(new Color(0.4f,0.6f,0.68f),0.5f);
                    gemMat = new GearMat(new Color(0.96f,0.95f,0.9f),0.05f,0.95f,0.1f); hold="waves"; break;
                case "RingWarmth": met = GearMat.Metal_(GearMat.Copper,0.65f);
                    gemMat = GearMat.Shine(new Color(1f,0.42f,0.08f),0.4f); hold="flame"; break;
                case "RingMindShielding": met = GearMat.Metal_(new Color(0.45f,0.46f,0.5f),0.35f);
                    gemMat = new GearMat(new Color(0.05f,0.05f,0.06f),0.1f,0.97f); hold="square"; break;
                case "RingFeatherFalling": met = GearMat.Metal_(GearMat.Silver,0.65f); hold="feathers"; break;
                case "RingInvisibility": met = new GearMat(GearMat.Gold,0.85f,0.75f,0.12f); hold="runes"; break;
                case "RingTelekinesis": met = GearMat.Metal_(GearMat.Silver,0.65f);
                    gemMat = GearMat.Gem(new Color(0.5f,0.5f,1f),0.6f); break;
                case "RingAnimalInfluence": met = GearMat.Metal_(GearMat.Copper,0.65f);
                    gemMat = GearMat.Gem(new Color(0.55f,0.38f,0.2f),0.4f); break;
                case "RingShootingStars": met = GearMat.Metal_(new Color(0.18f,0.18f,0.2f),0.5f);
                    gemMat = GearMat.Gem(new Color(0.4f,0.6f,1f),0.5f); break;
                case "RingXRayVision": met = GearMat.Metal_(GearMat.Silver,0.65f);
                    gemMat = GearMat.Gem(new Color(0.8f,0.95f,1f),0.5f); break;
                case "RingThreeWishes": met = GearMat.Metal_(GearMat.Gold,0.65f);
                    gemMat = GearMat.Gem(new Color(0.3f,0.6f,1f),0.7f); break;
                case "RingWaterWalking": met = GearMat.Metal_(new Color(0.7f,0.85f,0.9f),0.65f);
                    gemMat = GearMat.Gem(new Color(0.35f,0.75f,0.95f),0.5f); hold="lily"; break;
                case "RingRam": met = GearMat.Metal_(GearMat.Iron,0.5f); hold="ram"; break;
                case "RingSpellStoring": met = GearMat.Metal_(GearMat.Gold,0.65f); hold="trio"; break;
            }

            // The two strands are offset by π in phase. Each wraps six times around the band's
            // centre line at 0.9r, giving a twisted rope. Because 6t is a whole number of turns at
            // t = 2π, the last point meets the first even though the path is open. The early
            // return means no colour remap and no top piece.
            if (hold == "twist") {
                for (int sp = 0; sp < 2; sp++) {
                    var path = new List<Vector3>();
                    for (int i=0; i<=48; i++) {
                        float t = i/48f*Mathf.PI*2f; float phase = t*6f + sp*Mathf.PI;
                        float rr = R + Mathf.Cos(phase)*r*0.9f;
                        path.Add(new Vector3(Mathf.Cos(t)*rr, Mathf.Sin(t)*rr, Mathf.Sin(phase)*r*0.9f));
                    }
                    m.Path(path, (float v)=> r*0.9f, met, 6, closed:false);
                }
                return;
            }
            // The swimming band is a thinner torus plus a separate path at R + 0.72r that
            // undulates eight times in z. Its top decoration comes later, in the second "waves"
            // branch.
            if (hold == "waves") {
                m.Torus(Vector3.zero, Vector3.right*R, Vector3.up*R, r*0.8f, met, 40, 10, radial:2.3f);
                var wave = new List<Vector3>();
                for (int i=0;i<=160;i++){ float t=i/160f*Mathf.PI*2f; float rr=R + r*0.72f;
                    wave.Add(new Vector3(Mathf.Cos(t)*rr, Mathf.Sin(t)*rr, Mathf.Sin(t*8f)*r*0.9f)); }
                m.Path(wave, (float v)=>r*0.5f, GearMat.Shine(new Color(0.35f,0.7f,0.85f),0.4f), 6, closed:false);
            } else {
                // Vine bands use the full thickness r with a radial value of 0.8. Every other hold
                // uses 0.85r with 1.8.
                m.Torus(Vector3.zero, Vector3.right*R, Vector3.up*R, r*(hold=="vine"?1f:0.85f), met, 40, 10, radial: hold=="vine"?0.8f:1.8f);
            }
            // GearMat is a value type (it is used as GearMat?), so these changes affect only the
            // local copy. The band already drawn keeps its colour, and settings drawn below get
            // the tinted one. The check is exact Color equality, so only materials whose C equals
            // one of these base colours are changed.
            if (met.C == GearMat.Silver) met.C = new Color(0.62f,0.7f,0.84f);
            else if (met.C == GearMat.Gold) met.C = new Color(0.84f,0.7f,0.28f);
            else if (met.C == new Color(0.7f,0.85f,0.9f)) met.C = new Color(0.5f,0.74f,0.88f);

            // This is the shared anchor for the top decorations. It sits at R + 0.6r on +Y,
            // slightly inside the band's outer surface.
            Vector3 up = new Vector3(0, R + r*0.6f, 0);

            if (hold == "shield") {
                var sh = met;
                // Latitude runs from 0 to π/2, so only the upper half of the ellipsoid is built,
                // forming the shield dome.
                m.Ellipsoid(up + Vector3.down*0.001f*k, Vector3.right*0.0064f*k, Vector3.up*0.0042f*k,
                    Vector3.forward*0.0048f*k, sh, 16, 0f, Mathf.PI/2f, 5, 0f, Mathf.PI*2f, false);
                m.Torus(up + Vector3.up*0.0003f*k, Vector3.right*0.0061f*k, Vector3.forward*0.0045f*k, 0.0007f*k, sh, 28, 6);
                // gemMat.Value is safe here because the RingProtection case sets a gem. The same
                // holds for every hold below that reads gemMat.Value.
                m.SetGem(up + Vector3.up*0.0034f*k, Vector3.up, 0.0026f*k, gemMat.Value, sh, 0, 6, 0.5f, 0.6f, 0.55f);
            }
            else if (hold == "vine") {
                var leaf = GearMat.Metal_(new Color(0.42f,0.66f,0.2f),0.4f);
                // Leaf angles are i·45° plus 0.4 rad (about 22.9°, 67.9°, 112.9°, …). Only 67.9°
                // and 112.9° meet the skip test (|cos| about 0.38 and 0.39, positive sin), so six
                // leaves are drawn and the top is left free for the setting.
                for (int i=0;i<8;i++){
                    float a = Mathf.PI*2f*i/8f + 0.4f;
                    if (Mathf.Abs(Mathf.Cos(a)) < 0.45f && Mathf.Sin(a) > 0) continue;
                    Vector3 rad = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    Vector3 tangent = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0);
                    // The sign alternates per index so that neighbouring leaves bulge to opposite
                    // faces in z.
                    float flip = (i % 2 == 0) ? 1f : -1f;
                    Vector3 xd = tangent*0.0052f*k + rad*0.0022f*k;
                    Vector3 c = rad*(R + r*0.55f) + xd*0.85f + new Vector3(0,0,flip*0.0007f*k);
                    m.Ellipsoid(c, xd, rad*0.0007f*k, new Vector3(0,0,flip*0.0028f*k), leaf, 8, -Mathf.PI/2f, Mathf.PI/2f, 0, 0f, Mathf.PI*2f, false);
                }
                // This is a leafy cup under the gem, lathed from a profile that closes to a
                // near-zero radius at its top.
                m.Lathe(up - Vector3.up*0.0016f*k, Vector3.up,
                    new[]{new Vector2(0.0036f*k,0f), new Vector2(0.004f*k,0.0016f*k), new Vector2(0.0034f*k,0.0034f*k),
                          new Vector2(0.0001f*k, 0.004f*k)}, GearMat.Metal_(new Color(0.34f,0.58f,0.18f),0.4f), 14);
                var berry = GearMat.Metal_(new Color(0.34f,0.58f,0.18f),0.4f);
                // Five sepals sit at 72° steps in the XZ plane, each tilted outward by mixing 0.3
                // of the radial direction into its long axis.
                for (int i=0;i<5;i++){
                    float ang = Mathf.PI*2f*i/5f;
                    Vector3 rd = new Vector3(Mathf.Cos(ang),0f,Mathf.Sin(ang));
                    Vector3 tt = new Vector3(-Mathf.Sin(ang),0f,Mathf.Cos(ang));
                    m.Ellipsoid(up + Vector3.up*0.004f*k + rd*0.0036f*k, (rd*0.3f + Vector3.up).normalized*0.0052f*k,
                        (rd - Vector3.up*0.3f).normalized*0.0006f*k, tt*0.0019f*k, berry, 8, -Mathf.PI/2f, Mathf.PI/2f, 0, 0f, Mathf.PI*2f, false);
                }
                m.Gem(up + Vector3.up*0.0033f*k, Vector3.up, gemD*0.85f, gemMat.Value, 8, 0.8f, 0.8f, 0.5f);
            }
            else if (hold == "claws4") {
                // This matches the bolt setting except for a larger gem and the value 4, where
                // bezel holds pass 0 and "claw" passes 5.
                m.SetGem(up + Vector3.up*gemD*0.85f, Vector3.up, gemD*1.05f, gemMat.Value, met, 4, 8, 0.45f, 0.9f, 0.55f);
            }
            else if (hold == "ice") {
                // All three ice gems use 0.82 of the standard gem size. The two side gems shrink
                // that by a further 0.62.
                float gemD2 = gemD*0.82f;
                m.Lathe(up, Vector3.up, new[]{new Vector2(0.001f*k,0f), new Vector2(0.0042f*k,0.0012f*k),
                    new Vector2(0.005f*k,0.0034f*k), new Vector2(0.004f*k,0.0042f*k)}, met, 14);
                m.Gem(up + Vector3.up*0.0054f*k, Vector3.up, gemD2, gemMat.Value, 6, 2.2f, 0.4f, 0.14f);
                // i takes only -1 and 1. Each side gem leans ±0.45 in z before normalisation and
                // sits 0.0036k off centre.
                for (int i=-1;i<=1;i+=2){
                    Vector3 d = new Vector3(0, 1, i*0.45f).normalized;
                    m.Gem(up + new Vector3(0,0.0044f*k, i*0.0036f*k), d, gemD2*0.62f, gemMat.Value, 6, 2f, 0.4f, 0.14f);
                }
            }
            else if (hold == "swirl") {
                m.SetGem(up + Vector3.up*gemD*0.7f, Vector3.up, gemD*0.9f, gemMat.Value, met, 0, 10, 0.5f, 0.5f, 0.6f);
                for (int side = -1; side <= 1; side += 2) {
                    // Each pair gives an angle in radians from +Y and a gem size before scaling by
                    // k. The larger gem (0.0028) sits nearer the top, at 0.55 rad, and the smaller
                    // at 0.88 rad.
                    foreach (Vector2 sw in new[]{new Vector2(0.55f, 0.0028f), new Vector2(0.88f, 0.0018f)}) {
                        Vector3 d = new Vector3(Mathf.Sin(sw.x*side), Mathf.Cos(sw.x*side), 0);
                        // d is a unit radial in the band's plane. Each gem is seated on the band's
                        // surface (R + 0.55r) and pushed outward by 0.7 of its own size.
                        m.SetGem(d*(R+r*0.55f) + d*sw.y*0.7f*k, d, sw.y*k, gemMat.Value, met, 0, 8, 0.5f, 0.5f, 0.6f);
                    }
                }
            }
            else if (hold == "flame") {
                m.Lathe(up - Vector3.up*0.0012f*k, Vector3.up, new[]{new Vector2(0.0048f*k,0f), new Vector2(0.0052f*k,0.0018f*k),
                    new Vector2(0.0036f*k,0.003f*k)}, met, 14);
                // flame profiles: outer, inner and ember
                var flameProf = new[]{new Vector2(0.0001f,0f), new Vector2(0.0034f,0.0008f), new Vector2(0.0038f,0.003f),
                    new Vector2(0.0028f,0.0062f), new Vector2(0.0013f,0.01f), new Vector2(0.0001f,0.0138f)};
                var innerFlameProf = new[]{new Vector2(0.0001f,0f), new Vector2(0.0028f,0.0006f), new Vector2(0.003f,0.0024f),
                    new Vector2(0.002f,0.0048f), new Vector2(0.0009f,0.0078f), new Vector2(0.0001f,0.0104f)};
                var emberProf = new[]{new Vector2(0.0001f,0f), new Vector2(0.002f,0.0006f), new Vector2(0.0021f,0.002f),
                    new Vector2(0.0014f,0.004f), new Vector2(0.0006f,0.0066f), new Vector2(0.0001f,0.0088f)};
                // The profiles are written in unscaled units. This helper copies each into a new
                // array scaled by k, leaving the shared templates unchanged.
                Func<Vector2[], Vector2[]> sf = (b)=>{var a=new Vector2[b.Length]; for(int i=0;i<b.Length;i++) a[i]=new Vector2(b[i].x*k,b[i].y*k); return a;};
                Vector3 flame = up + Vector3.up*0.0006f*k;
                // outer flame
                m.Lathe(flame, Vector3.up, sf(flameProf), gemMat.Value, 12, 1f, 1f);
                // inner smaller flame twins, leaning outward from center
                m.Lathe(flame + new Vector3(-0.003f*k, 0f, 0f), new Vector3(-0.42f,1f,0f), sf(innerFlameProf), gemMat.Value, 12, 1f, 1f);
                m.Lathe(flame + new Vector3(0.003f*k, 0f, 0.0006f*k), new Vector3(0.4f,1f,0.1f), sf(innerFlameProf), gemMat.Value, 12, 1f, 1f);
                // ember core inside the outer flame
                m.Lathe(flame + new Vector3(0f,0f,0.0016f*k), new Vector3(0f,1f,0.22f), sf(emberProf),
                    GearMat.Shine(new Color(1f,0.78f,0.2f),0.7f), 10, 1f, 1f);
            }
            else if (hold == "lily") {
                // waterlily pad base
                var pad = new GearMat(new Color(0.25f,0.62f,0.55f),0.1f,0.7f,0.15f);
                // The pad profile runs out from the axis and back in, closing at near-zero radii
                // at both the bottom and the top.
                m.Lathe(up, Vector3.up, new[]{new Vector2(0.0001f*k,0f), new Vector2(0.0066f*k,0f), new Vector2(0.007f*k,0.0008f*k),
                    new Vector2(0.0056f*k,0.0017f*k), new Vector2(0.0001f*k,0.002f*k)}, pad, 20);
                // The gem rests 0.0026k above the anchor, just over the pad's 0.002k top.
                m.Gem(up + Vector3.up*0.0026f*k, Vector3.up, 0.002f*k, gemMat.Value, 6, 0.5f, 0.4f, 0.6f);
                var petalMat = GearMat.Shine(new Color(0.55f,0.88f,0.95f),0.6f);
                m.Lathe(up - Vector3.up*0.0022f*k, Vector3.up, new[]{new Vector2(0.003f*k,0f), new Vector2(0.0036f*k,0.0018f*k),
                    new Vector2(0.004f*k,0.0026f*k), new Vector2(0.003f*k,0.0034f*k)}, met, 14);
                // two water ripple bands around the pad
                m.Torus(up + Vector3.up*0.0005f*k, Vector3.up, 0.0071f*k, 0.0007f*k, petalMat, 28, 6);
                // The two bands have radii of 0.0071k and 0.0083k, just beyond the pad's widest
                // point of 0.007k.
                m.Torus(up + Vector3.up*0.0005f*k, Vector3.up, 0.0083f*k, 0.0007f*k, petalMat, 32, 6);
                // short spokes across the ripple bands
                for (int i=0;i<4;i++){ float a=Mathf.PI*0.5f*i + 0.4f; Vector3 d=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                    // Four spokes at 90° steps, offset by 0.4 rad, run from radius 0.0062k to
                    // 0.009k, so each crosses both ripple bands.
                    m.Tube(up + d*0.0062f*k + Vector3.up*0.0006f*k, up + d*0.009f*k + Vector3.up*0.0006f*k, 0.0006f*k,0.0006f*k, petalMat, 5); }
            }
            else if (hold == "bolt") {
                // The bolt setting gets a gem on top, and a zigzag is then wrapped around the
                // band.
                m.SetGem(up + Vector3.up*gemD*0.85f, Vector3.up, gemD, gemMat.Value, met, 0, 8, 0.45f, 0.9f, 0.55f);
                var path = new List<Vector3>();
                int steps = 36;
                // There are 37 points over 36 steps, with z flipping between +0.8r and -0.8r at
                // each one. That gives 18 full zigzags around a circle at R + 0.74r.
                for (int i=0;i<=steps;i++){
                    float f = i/(float)steps; float th = f*Mathf.PI*2f;
                    path.Add(new Vector3(Mathf.Cos(th)*(R+r*0.74f), Mathf.Sin(th)*(R+r*0.74f), (i%2==0?1f:-1f)*r*0.8f));
                }
                m.Path(path, (float t)=> r*0.48f, GearMat.Shine(new Color(1f,0.95f,0.5f),0.7f), 5, closed:false);
            }
            else if (hold == "claw") {
                m.SetGem(up + Vector3.up*gemD*0.95f, Vector3.up, gemD*1.1f, gemMat.Value, met, 5, 8, 0.55f, 0.9f, 0.5f);
            }
            else if (hold == "cab") {
                m.Lathe(up, Vector3.up, new[]{new Vector2(0.0055f*k,0f), new Vector2(0.0058f*k,0.0012f*k),
                    new Vector2(0.005f*k,0.0016f*k)}, met, 16);
                m.Cabochon(up + Vector3.up*0.0012f*k, Vector3.up, 0.0047f*k, 0.0038f*k,
                    0.0032f*k, gemMat.Value, 14);
            }
            else if (hold == "wings") {
                var path = new List<Vector3>();
                // The wing coil has a radius of 0.0046k and climbs a total height of 0.0135k.
                float wingW = 0.0046f*k; float wingH = 0.0135f*k;
                // f runs from 0 to 1 across 55 points. θ covers four full turns, so the path is a
                // four-turn helix rising from 0.0008k to 0.0143k above the anchor.
                for (int i=0;i<=54;i++){ float f=i/54f; float th=f*Mathf.PI*2f*4f;
                    path.Add(up + new Vector3(Mathf.Cos(th)*wingW, 0.0008f*k + f*wingH, Mathf.Sin(th)*wingW)); }
                m.Lathe(up - Vector3.up*0.001f*k, Vector3.up, new[]{new Vector2(0.0058f*k,0f), new Vector2(0.0062f*k,0.0016f*k),
                    new Vector2(0.005f*k,0.0022f*k)}, met, 16);
                // The thickness callback adds a sin(t·π) bump of up to 0.0028k to a constant
                // 0.0008k.
                m.Path(path, (float t)=> Mathf.Sin(t*Mathf.PI)*0.0028f*k + (0.0008f*k), met, 6, closed:false);
                m.Tube(up + Vector3.up*0.001f*k, up + new Vector3(0,wingH,0), 0.0008f*k, 0.0008f*k, met, 6);
                // The ball's centre sits 0.0045k above the top of the stem, and its radius is
                // 0.0052k.
                m.Ball(up + new Vector3(0,wingH + 0.0045f*k,0f), 0.0052f*k, gemMat.Value, 14);
            }
            else if (hold == "wings_old") {
                // This is a smaller centre gem flanked on each side by three flat plumes.
                m.SetGem(up + Vector3.up*gemD*0.7f, Vector3.up, gemD*0.78f, gemMat.Value, met, 0, 8, 0.5f, 0.6f, 0.55f);
                for (int i=-1;i<=1;i+=2) {
                    // The three plumes per side rise at 0.12, 0.46 and 0.80 rad from horizontal,
                    // with lengths 0.0092k, 0.0078k and 0.0064k. Each is shifted 0.85 of its
                    // length along its direction so that it starts near the shared base point.
                    for (int j=0;j<3;j++){
                        float ang = 0.12f + 0.34f*j;
                        Vector3 d = new Vector3(0, Mathf.Sin(ang), i*Mathf.Cos(ang));
                        float rr = (0.0092f - 0.0014f*j)*k;
                        Vector3 c = up + new Vector3(0,0.001f*k, i*0.003f*k);
                        Vector3 t = Vector3.Cross(d, Vector3.right).normalized;
                        m.Ellipsoid(c + d*rr*0.85f, d*rr, Vector3.right*0.0007f*k, t*0.002f*k, met, 8, -Mathf.PI/2f, Mathf.PI/2f, 0, 0f, Mathf.PI*2f, false);
                    }
                }
            }
            else if (hold == "waves") {
                // Only RingSwimming reaches this branch, after its band was built in the earlier
                // "waves" block.
                m.Lathe(up + Vector3.down*0.0008f*k, Vector3.up, new[]{new Vector2(0.0001f*k,0f), new Vector2(0.0058f*k,0f),
                    new Vector2(0.0062f*k,0.0016f*k), new Vector2(0.0048f*k,0.0026f*k)}, met, 16);
                m.Ball(up + Vector3.up*0.0026f*k, 0.0044f*k, gemMat.Value, 14);
                // Two closed loops mirror each other about +Y, spanning from 0.38 to 0.88 rad off
                // the top.
                for (int i=-1;i<=1;i+=2){
                    var pathp = new List<Vector3>();
                    for (int j=0;j<=12;j++){
                        float f=j/12f;
                        float ang=Mathf.PI/2f + i*(0.38f + f*0.5f);
                        // The loop bulges outward by up to 0.0022k at its midpoint (f = 0.5) and
                        // rocks through one full sine period in z.
                        float rr = R+r*0.8f + Mathf.Sin(f*3.14159f)*0.0022f*k;
                        pathp.Add(new Vector3(Mathf.Cos(ang)*rr, Mathf.Sin(ang)*rr, Mathf.Sin(f*6.28f)*0.0012f*k));
                    }
                    m.Path(pathp, (float t)=>0.0018f*k, GearMat.Shine(new Color(0.35f,0.7f,0.85f),0.4f), 5, closed:true);
                }
            }
            else if (hold == "square") {
                // The square plate is 0.011k on a side. A cabochon sits on it, and a thin bar
                // crowns the cabochon.
                m.Box(up + Vector3.up*0.001f*k, new Vector3(0.011f*k,0.0025f*k,0.011f*k), met);
                m.Cabochon(up + Vector3.up*0.0022f*k, Vector3.up, 0.0045f*k, 0.0045f*k, 0.0025f*k, gemMat.Value, 14);
                m.Box(up + Vector3.up * 0.0047f*k, new Vector3(0.004f*k,0.0004f*k,0.0012f*k), met);
            }
            else if (hold == "feathers") {
                // Three feathers sit at -0.55, 0 and +0.55 rad around the top of the band. Each is
                // placed 0.0012k outward from the band's outer radius R + r.
                for (int i=0;i<3;i++) {
                    float a = Mathf.PI/2f + (i-1)*0.55f;
                    Vector3 d = new Vector3(Mathf.Cos(a)*(R+r), Mathf.Sin(a)*(R+r), 0);
                    Vector3 t = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0);
                    var outline = new List<Vector2>();
                    // The outline is in unscaled units and is scaled by k when it is passed to
                    // Plate. It is asymmetric, so the feather has a wider side.
                    outline.Add(new Vector2(0f, 0.008f));
                    outline.Add(new Vector2(0.0022f, 0.004f));
                    outline.Add(new Vector2(0.002f, -0.002f));
                    outline.Add(new Vector2(0f, -0.004f));
                    outline.Add(new Vector2(-0.0016f, -0.001f));
                    outline.Add(new Vector2(-0.002f, 0.004f));
                    m.Plate(GearVecExt.Scale(outline, k), d + new Vector3(Mathf.Cos(a),Mathf.Sin(a),0)*0.0012f*k, Vector3.forward, t, 0.0008f*k,
                        new GearMat(new Color(0.96f,0.96f,0.97f),0.2f,0.6f,0.15f));
                }
            }
            else if (hold == "runes") {
                // This glowing torus sits on the Z axis at R + 0.78r, tucked into the band as the
                // inscription line.
                m.Torus(Vector3.zero, Vector3.forward, R + r*0.78f, r*0.3f, GearMat.Shine(new Color(1f,0.9f,0.6f),0.9f), 40, 5);
                var stone = new GearMat(new Color(0.16f,0.09f,0.03f),0.2f,0.4f);
                // Eight angular positions times two faces (z = ±1.3r) give 16 glyphs.
                for (int i=0;i<8;i++) {
                    foreach (float side in new[]{-1f, 1f}) {
                        float ang = (float)i/8f*Mathf.PI*2f + 0.2f;
                        // Rotating by ang - 90° about Z turns local +Y into the outward radial
                        // (cos ang, sin ang). Each glyph's local "up" therefore points away from
                        // the ring's centre.
                        m.Push(Matrix4x4.TRS(new Vector3(Mathf.Cos(ang)*R, Mathf.Sin(ang)*R, side*r*1.3f), Quaternion.Euler(0,0,ang*Mathf.Rad2Deg-90), Vector3.one));
                        m.Box(Vector3.zero, new Vector3(r*0.26f, r*WrapSpike, r*0.8f), stone);
                        // i % 3 cycles through three glyph shapes around the ring.
                        int kind = i%3;
                        if (kind==0) m.Box(new Vector3(0,r*0.45f,0), new Vector3(r*0.85f,r*0.26f,r*0.8f), stone);
                        else if (kind==1) { m.Push(new Vector3(0,r*0.2f,0), Quaternion.Euler(0,0,40)); m.Box(new Vector3(0,r*0.3f,0), new Vector3(r*0.24f,r*0.7f,r*0.8f), stone); m.Pop(); }
                        else m.Box(new Vector3(r*0.34f,-r*0.25f,0), new Vector3(r*0.7f,r*0.24f,r*0.8f), stone);
                        // Each Push must be paired with a Pop. The nested Push in the kind-1 case
                        // is popped first, so this call restores the frame from before this glyph.
                        m.Pop();
                    }
                }
            }
            else if (hold == "ram") {
                // ram's head: rounded snout, two horns winding back & outward
                m.Ellipsoid(up + Vector3.up*0.003f*k, Vector3.right*0.004f*k, Vector3.up*0.0035f*k, Vector3.forward*0.006f*k, met, 10, -Mathf.PI/2f, Mathf.PI/2f, 0, 0f, Mathf.PI*2f, false);
                // The second, smaller ellipsoid is offset 0.0055k in +z to form the snout in front
                // of the head.
                m.Ellipsoid(up + new Vector3(0,0.0025f*k,0.0055f*k), Vector3.right*0.0028f*k, Vector3.up*0.0026f*k, Vector3.forward*0.003f*k, met, 8, -Mathf.PI/2f, Mathf.PI/2f, 0, 0f, Mathf.PI*2f, false);
                // Both horns use the same spiral, mirrored in x by i = ±1.
                for (int i=-1;i<=1;i+=2){
                    var path=new List<Vector3>();
                    for(int j=0;j<=14;j++){
                        // Each horn curls through 1.6π while its radius shrinks from 0.0045k to
                        // 0.0015k. It also drifts sideways by 0.4 of that radius, so it winds back
                        // and outward.
                        float f=j/14f; float th=f*Mathf.PI*1.6f;
                        float rr=Mathf.Lerp(0.0045f,0.0015f,f)*k;
                        path.Add(up + new Vector3(i*(0.0035f*k + rr*0.4f), 0.005f*k + Mathf.Sin(th)*rr, -0.002f*k + Mathf.Cos(th)*rr));
                    }
                    m.Path(path, (float t)=>0.002f*k, GearMat.Metal_(new Color(0.55f,0.5f,0.42f),0.55f), 5, closed:true);
                }
            }
            else if (hold == "trio") {
                m.Lathe(up, Vector3.up, new[]{new Vector2(0.0062f*k,0f), new Vector2(0.0066f*k,0.0014f*k), new Vector2(0.0058f*k,0.0018f*k)}, met, 16);
                var gems = new[]{new Color(0.6f,0.3f,1f), new Color(0.3f,0.6f,1f), new Color(1f,0.3f,0.3f)};
                for (int i=0;i<3;i++){
                    // The first gem sits at π/2, and the others follow at 120° steps on a 0.0032k
                    // circle in the XZ plane. Each uses a fixed colour from the array rather than
                    // gemMat.
                    float ang = Mathf.PI/2f + 2*Mathf.PI*i/3f;
                    m.Gem(up + new Vector3(Mathf.Cos(ang)*0.0032f*k, 0.002f*k, Mathf.Sin(ang)*0.0032f*k), Vector3.up, 0.0026f*k,
                        GearMat.Gem(gems[i],0.8f), 6, 0.45f, 0.9f, 0.55f);
                }
            }
            else {
                // Every id left on "bezel" in the switch also sets a gem. The lathe cap is
                // therefore reached only for ids the switch does not list.
                if (gemMat != null) {
                    float brZ = R + r*0.85f;
                    float gemH = gemD * 0.95f;
                    float holderFraction = 0.6f;
                    // The gem is lifted so that 0.6 of its height clears the band's outer face.
                    // With the defaults (R = 0.0105k, r = 0.0019k): brZ = 0.012115k and gemH =
                    // 0.004275k, so gemCenterY = 0.012115k - 0.0004k + 0.0026163k ≈ 0.01433k.
                    float gemCenterY = brZ - 0.0004f * k + gemH * holderFraction * 1.02f;
                    m.SetGem(new Vector3(0, gemCenterY, 0), Vector3.up, gemH, gemMat.Value, met, 0, 8, 0.5f, holderFraction, 0.55f);
                } else {
                    m.Lathe(up, Vector3.up, new[] { new Vector2(0.0048f*k, 0f), new Vector2(0.0052f*k, 0.0026f*k), new Vector2(0.0042f*k, 0.003f*k) }, met, 16);
                }
            }
        }
    }
}
