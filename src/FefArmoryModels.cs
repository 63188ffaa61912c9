/*
 * Builds armory weapon meshes by adding procedural primitives (tubes, tori, balls, boxes, lofted
 * rings, paths, plates, lathes) to a GearMesh. Weapon(id) creates an empty GearMesh and picks a
 * builder by item id. For ids not in its switch, it tries F13Weapon and falls back to RelicWeapon
 * when that returns false. Builders share the Grip, Blade and Pole helpers, and most place the
 * hand grip near the origin with the weapon extending along +Y. The static IconMode flag is read
 * by Pole to shorten poles, and the icon overload of Weapon sets it for a single call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Armory weapon meshes assembled from procedural primitives.</summary>
    public static partial class FefArmoryModels
    {
        public const float OathRecurve               = 0.04f;
        public const float LastStandGripZ            = -0.022f;

        /// <summary>When set, weapon builders use their icon form (e.g. a shortened pole).</summary>
        public static bool IconMode = false;
        public static float PatchDevMax = 0f;
        static bool s_vb, s_vbKeep;

        // Steel: hammered plate texture — rippled dish shading, a raised ridge near u = 0.75 and bright
        // bands close to the top and bottom edges, over a two-scale Perlin grain.
        static GearMat MakePlateSteel() {
            // Stores a generator for a 128×128 greyscale texture under the key "armorplate" in
            // GearTex.Custom; the returned material names the same key, so the two strings must
            // match.
            GearTex.Custom["armorplate"] = new System.Func<Texture2D>(() => {
                Texture2D t = GearTex.New(128, 128, "armorplate");
                Color32[] px = new Color32[128*128];
                for (int v = 0; v < 128; v++) {
                    for (int u = 0; u < 128; u++) {
                        float x = u/128f, y = v/128f;
                        // dish is |sin(2πx)|^0.8, which gives two ripples across u; brightness
                        // runs from 0.5 at the troughs (x = 0, 0.5) to 1 at the crests (x = 0.25,
                        // 0.75).
                        float dish = Mathf.Pow(Mathf.Abs(Mathf.Sin(6.2831855f*x)), 0.8f);
                        float arch = Mathf.Sin(Mathf.PI*y);
                        // Darkens toward the top and bottom edges. At y = 0.05, arch ≈ 0.156, so
                        // shade = Lerp(0.8, 1, 0.344) ≈ 0.87; shade reaches 1 once arch ≥ 0.45,
                        // and the upper half starts darker (0.74).
                        float shade = Mathf.Lerp(y > 0.5f ? 0.74f : 0.8f, 1f, Mathf.Min(1f, arch*2.2f));
                        float c = Mathf.Lerp(0.5f, 1f, dish) * shade;
                        // dr is the signed distance from u = 0.75. The left flank (dr < 0) is
                        // brightened by up to 22% and the right flank darkened, while a Gaussian
                        // crease about 0.006 wide subtracts up to 20%. At dr = 0 with fade 1, dr <
                        // 0 is false, so the factor is 1 − 0.22 − 0.2 = 0.58.
                        float dr = x - 0.75f, ad = Mathf.Abs(dr);
                        // fade is 0 below y = 0.25 and 1 above y = 0.55, so the ridge has no
                        // effect near the bottom even though the condition admits y > 0.08.
                        float fade = Mathf.SmoothStep(0f, 1f, (y - 0.25f)/0.3f);
                        if (ad < 0.05f && y > 0.08f) // ridge: one flank lit, the other shaded, dark crease on top
                            c *= 1f + fade * (0.22f*(dr < 0f ? 1f : -1f)*(1f - ad/0.05f) - 0.2f*Mathf.Exp(-Mathf.Pow(dr/0.006f, 2f)));
                        // A fine isotropic Perlin grain plus a second sample that changes far
                        // faster along v than along u, giving streaks; the next line scales c by
                        // roughly 0.85 to 0.95.
                        float grain = Mathf.PerlinNoise(u*0.9f,v*0.9f)*0.5f + Mathf.PerlinNoise(u*0.17f,v*2.4f)*0.5f;
                        c *= (0.94f + 0.12f*grain) * 0.9f;
                        // A narrow Gaussian peak where the distance to the nearer horizontal edge
                        // is 0.07, which produces the bright bands near y ≈ 0.07 and 0.93.
                        float rim = Mathf.Exp(-Mathf.Pow((Mathf.Min(y, 1f - y) - 0.07f)/0.012f, 2f));
                        c = Mathf.Min(1.1f, c + 0.25f*rim);
                        // Clamp01 limits the final value to 0..1 before it becomes a grey byte.
                        byte g = (byte)(255f*Mathf.Clamp01(c));
                        // Row-major index; Unity's SetPixels32 reads rows starting from the
                        // bottom, so v = 0 is the bottom row.
                        px[v*128+u] = new Color32(g, g, g, 255);
                    }
                }
                // Apply(true) uploads the pixels and also rebuilds the mipmaps.
                t.SetPixels32(px); t.Apply(true); return t;
            });
            // The second and third arguments fill the Metal and Smooth slots, as Blade's copy of a
            // GearMat shows; the texture key comes last.
            return new GearMat(new Color(0.68f, 0.70f, 0.74f), 0.4f, 0.6f, 0f, "armorplate");
        }

        /// <summary>
        /// Wood gives a non-metal with smoothness 0.3 on the "woodgrain" texture, while Leather
        /// defers entirely to GearMat.Leather.
        /// </summary>
        static GearMat Wood(float r, float g, float b) { return new GearMat(new Color(r,g,b), 0f, 0.3f, 0f, "woodgrain"); }

        static GearMat Leather(float r, float g, float b) { return GearMat.Leather(new Color(r,g,b)); }
        // ══════════════════════════════════════════════════ Weapons (Fairy's armory)

        /// <summary>Armory weapon mesh by item id.</summary>
        public static GearMesh Weapon(string id, bool icon) { IconMode = icon; try { return Weapon(id); } finally { IconMode = false; } }
        /// <summary>
        /// The icon overload sets IconMode around this call, and its finally block resets it to
        /// false even if a builder throws.
        /// </summary>
        public static GearMesh Weapon(string id) {
            GearMesh m = new GearMesh();
            switch (id) {
                case "Rapier":      RapierB(m); break;
                case "Scimitar":    ScimitarB(m); break;
                case "Quarterstaff":QuarterstaffB(m); break;
                case "Warhammer":   WarhammerB(m); break;
                case "Glaive":      GlaiveB(m); break;
                case "Halberd":     HalberdB(m); break;
                case "Longbow":     Longbow(m); break;
                case "HandCrossbow":HandCrossbowF13(m); break;
                case "Whip":        WhipR(m); break;
                case "Trident":     TridentB(m); break;
                default:
                    // other ids: a scanned weapon if there is one, otherwise a relic
                    if (!F13Weapon(id, m)) RelicWeapon(id, m);
                    break;
            }
            return m;
        }
        


        // ---- shared weapon builders ----

        /// <summary>Flat sword blade: full width near the guard, tapering to a tip at len.</summary>
        static void Blade(GearMesh m, float y0, float len, float w0, float w1, float th,
                          GearMat mat, float curve = 0f, bool fuller = true) {
            // Lofts 17 cross-section rings (n = 16) along +Y from y0 to y0 + len. Each ring's X
            // half-axis is half the thickness, shrinking to a quarter of th at the tip, and its Z
            // half-axis is half the width.
            List<GearMesh.Ring> rs = new List<GearMesh.Ring>();
            int n = 16;
            for (int i = 0; i <= n; i++) {
                float u = i/(float)n;
                // Width lerps from w0 to w1, and past u = 0.82 an elliptical factor rounds the
                // point. At u = 0.9375 the factor is √(1 − 0.653²) ≈ 0.76; at u = 1 the 0.02 floor
                // leaves √0.02 ≈ 0.14 of the width, so the tip ring never fully collapses.
                float w = Mathf.Lerp(w0, w1, u) * (u > 0.82f ? Mathf.Sqrt(Mathf.Max(0.02f, 1f-Mathf.Pow((u-0.82f)/0.18f, 2))) : 1f);
                // Sideways sweep along Z: 0 at the guard, about 0.35·curve at mid-length, and the
                // full curve at the tip (0.09 in Scimitar).
                float off = curve * Mathf.Sin(u*Mathf.PI*0.5f) * u;
                rs.Add(new GearMesh.Ring(new Vector3(0f, y0 + len*u, off),
                    Vector3.right * th * (1f-0.5f*u) * 0.5f, Vector3.forward * Mathf.Max(0.0005f, w*0.5f),
                    0f));
            }
            // Keeps the colour and metal of mat but raises smoothness by 0.1, capped at 0.7, and
            // swaps in the "blade" texture.
            m.Loft(rs, new GearMat(mat.C, mat.Metal, Mathf.Min(0.7f, mat.Smooth+0.1f), 0f, "blade"), 8, true, true);
        }

        static void Grip(GearMesh m, float y0, float y1, float r, GearMat wrap, GearMat pommel) {
            FefRelicGrip.Record(m, y0, y1, r);
            // The core tube narrows to 0.92·r at y1 and uses only the wrap colour, as a non-metal
            // with the "wrap" texture; the rings and pommel use the passed materials unchanged.
            m.Tube(new Vector3(0, y0, 0), new Vector3(0, y1, 0), r, r*0.92f, new GearMat(wrap.C,0f,0.3f,0,"wrap"), 12, true);
            // Rings start 0.012 above y0 and repeat every 0.016 while below y1. Rapier's
            // −0.11..0.03 grip gets about eight, with the last one depending on float rounding.
            for (float v = y0+0.012f; v < y1; v += 0.016f) m.Torus(new Vector3(0, v, 0), Vector3.up, r*1.02f, r*0.22f, wrap, 12, 4);
            // The pommel sits 0.6·r below the grip bottom with radius 1.45·r, so it overhangs the
            // tube.
            m.Ball(new Vector3(0, y0 - r*0.6f, 0), r*1.45f, pommel, 12);
        }

        /// <summary>Double guard (crossguard + knuckleguard).</summary>
        static void Rapier(GearMesh m) {
            Grip(m, -0.11f, 0.03f, 0.014f, Leather(0.15f,0.10f,0.08f), Steel);
            m.Tube(new Vector3(0, 0.035f, -0.10f), new Vector3(0, 0.035f, 0.10f), 0.006f, 0.006f, Steel, 8, true); // crossguard
            m.Ball(new Vector3(0, 0.035f, -0.10f), 0.009f, Steel, 8);
            m.Ball(new Vector3(0, 0.035f, 0.10f), 0.009f, Steel, 8);
            List<Vector3> k = new List<Vector3>();
            // Knuckleguard arc in the Y-Z plane, with a running from 0 to π. y goes from −0.14 at
            // the pommel end to −0.005 near the crossguard, while z bows out to 0.055 at a = π/2,
            // where y ≈ −0.0725.
            for (int i = 0; i <= 12; i++) {
                float a = Mathf.PI*i/12f;
                k.Add(new Vector3(0, -0.04f + 0.075f*Mathf.Sin(a)*0 + Mathf.Lerp(-0.10f, 0.035f, (1f-Mathf.Cos(a))*0.5f),
                    0.055f*Mathf.Sin(a)));
            }
            m.Path(k, u => 0.0045f, Steel, 6, true, 1f); // knuckleguard
            m.Torus(new Vector3(0, 0.045f, 0), Vector3.up, 0.032f, 0.004f, Steel, 18, 5);
            m.Lathe(new Vector3(0, 0.035f, 0), Vector3.up,
                new[] { new Vector2(0.012f,0), new Vector2(0.035f,0.012f), new Vector2(0.04f, 0.016f) }, Steel, 18, 1f, 1f); // quillon
            // The blade starts just above the guard at 0.05, and its tip reaches y = 1.0.
            Blade(m, 0.05f, 0.95f, 0.022f, 0.012f, 0.006f, Steel);
        }

        static void Scimitar(GearMesh m) {
            Grip(m, -0.10f, 0.02f, 0.015f, Leather(0.35f,0.15f,0.10f), Brass);
            m.Box(new Vector3(0, 0.030f, 0), new Vector3(0.022f, 0.016f, 0.14f), Brass);
            // The blade widens from 0.034 to 0.050 before the tip rounding and ends at y 0.715,
            // with its tip 0.09 off-axis in Z.
            Blade(m, 0.035f, 0.68f, 0.034f, 0.050f, 0.007f, Steel, 0.09f, false);
        }

        static void Quarterstaff(GearMesh m) {
            GearMat wood = Wood(0.45f,0.31f,0.18f);
            m.Tube(new Vector3(0,-0.9f,0), new Vector3(0,0.9f,0), 0.021f, 0.021f, wood, 12, true);
            foreach (float y in new[]{-0.9f, 0.9f}) { // iron caps at both ends
                // Sign(y) makes each cap run 0.06 inward and 0.005 outward from its end:
                // 0.84..0.905 at the top, mirrored at the bottom.
                m.Tube(new Vector3(0,y - Mathf.Sign(y)*0.06f,0), new Vector3(0,y + Mathf.Sign(y)*0.005f,0), 0.024f, 0.024f, Iron, 12, true);
            }
            foreach (float y in new[]{-0.12f, 0.12f}) m.Tube(new Vector3(0,y-0.06f,0), new Vector3(0,y+0.06f,0), 0.0245f,0.0245f, Leather(0.2f,0.12f,0.08f), 12, true); // leather wraps
            // The end balls sit 0.012 beyond each shaft end, past the caps.
            foreach (float y in new[]{-0.9f, 0.9f}) m.Ball(new Vector3(0,y + Mathf.Sign(y)*0.012f,0), 0.026f, Iron, 10);
            // Nine rings from y −0.2 to 0.2 in 0.05 steps, overlapping the leather wraps at
            // ±0.06..0.18.
            for (int i = 0; i < 9; i++) m.Torus(new Vector3(0,-0.2f+i*0.05f,0), Vector3.up, 0.0245f, 0.0048f, Leather(0.12f,0.07f,0.05f), 14, 5); // grip notches
            foreach (float y in new[]{-0.55f, 0.55f}) m.Torus(new Vector3(0,y,0), Vector3.up, 0.0215f, 0.004f, Iron, 14, 5);
        }

        static void Warhammer(GearMesh m) {
            GearMat wood = Wood(0.32f,0.20f,0.12f);
            Grip(m, -0.14f, 0.05f, 0.017f, Leather(0.2f,0.13f,0.09f), Iron);
            // The shaft stops at y 0.5, the head centre H.
            m.Tube(new Vector3(0,0.05f,0), new Vector3(0,0.5f,0), 0.017f, 0.015f, wood, 10, true);
            // hammer head lofted from one ring list along local Z
            Vector3 H = new Vector3(0,0.50f,0);
            List<GearMesh.Ring> rs = new List<GearMesh.Ring>();
            // Paired profile: ring i sits at z[i] along +Z with radius rad[i]. Its Y radius is
            // 1.08 times larger, so sections are slightly taller than wide, and the face end
            // flares to 0.037 near z 0.11.
            float[] z = {-0.035f, 0f, 0.060f, 0.095f, 0.110f, 0.115f};
            float[] rad = {0.026f, 0.030f, 0.026f, 0.036f, 0.037f, 0.030f};
            for (int i = 0; i < z.Length; i++) rs.Add(new GearMesh.Ring(H + Vector3.forward*z[i], Vector3.right*rad[i], Vector3.up*rad[i]*1.08f));
            m.Loft(rs, Steel, 8, true, true);
            m.Torus(H, Vector3.up, 0.030f, 0.008f, DarkSteel, 16, 6); // flange ridge
            // Studs at x = ±0.029, each facing out along its own side.
            for (int s = -1; s <= 1; s += 2) m.Cabochon(H + new Vector3(s*0.029f,0f,0f), Vector3.right*s, 0.007f, 0.007f, 0.004f, Brass, 8); // brass studs
            // claw fluke on the back of the head
            m.Path(new[]{H + new Vector3(0,0,-0.030f), H + new Vector3(0,-0.005f,-0.090f), H + new Vector3(0,-0.030f,-0.150f)},
                u => 0.018f * (1f - 0.9f*u), Steel, 8, true);
            // A top spike 0.045 above H, on the head's upper side.
            m.Gem(H + Vector3.up*0.045f, Vector3.up, 0.018f, Steel, 4, 1.5f, 0.3f, 0.1f);
            // Side straps mirrored at x = ±0.019, centred 0.08 below the head.
            foreach (int s in new[]{-1,1}) m.Box(H + new Vector3(s*0.019f,-0.08f,0), new Vector3(0.004f,0.12f,0.02f), DarkSteel);
        }

        /// <summary>Polearm pole (+Y) with butt cap and wrap leather.</summary>
        static void Pole(GearMesh m, float bottom, float top, float r, GearMat wood) {
            if (IconMode) bottom = Mathf.Max(bottom, top-0.8f); // icons show at most 0.8 of the pole
            m.Tube(new Vector3(0,bottom,0), new Vector3(0,top,0), r, r*0.92f, wood, 10, true);
            // The butt cap reaches 0.04 below the pole end and flares from 1.1·r to 1.15·r.
            m.Tube(new Vector3(0,bottom-0.04f,0), new Vector3(0,bottom+0.02f,0), r*1.1f, r*1.15f, Iron, 10, true);
            // With IconMode, Glaive's −0.55..1.45 pole becomes 0.65..1.45. This wrap at ±0.07 is
            // then skipped, and the butt cap moves to 0.61..0.67.
            if (bottom < -0.07f) m.Tube(new Vector3(0,-0.07f,0), new Vector3(0,0.07f,0), r*1.08f, r*1.08f, Leather(0.22f,0.14f,0.10f), 10, true);
        }

        /// <summary>Glaive: wooden pole, one-edged polearm blade with rear spike.</summary>
        static void Glaive(GearMesh m) {
            Pole(m, -0.55f, 1.45f, 0.020f, Wood(0.35f,0.24f,0.14f));
            m.Tube(new Vector3(0,1.40f,0), new Vector3(0,1.50f,0), 0.024f, 0.022f, DarkSteel, 10, true); // socket ferrule
            List<Vector2> gp = new List<Vector2>{
                new Vector2(-0.02f,0), new Vector2(0.03f,0), new Vector2(0.05f,0.18f), new Vector2(0.04f,0.34f), new Vector2(-0.005f,0.46f),
                new Vector2(-0.02f,0.30f), new Vector2(-0.045f,0.12f), new Vector2(-0.02f,0.08f)}; // curved blade outline
            // Scaling by 1.6 makes the blade about 0.74 tall, so its tip reaches about y 2.24
            // above the 1.50 socket.
            for (int i = 0; i < gp.Count; i++) gp[i] *= 1.6f;
            GearMat gm = new GearMat(new Color(0.26f,0.29f,0.34f), 0.6f, 0.4f);
            // Thickness runs from 0.005 where the outline's x is −0.03 or less down to 0.0007 from
            // x = 0.08 on.
            m.PlateT(gp, new Vector3(0,1.50f,0), Vector3.forward, Vector3.up,
                p => Mathf.Lerp(0.005f, 0.0007f, Mathf.Clamp01((p.x+0.03f)/0.11f)), gm); // thick back, thin edge
            m.Path(new[]{new Vector3(-0.020f,1.52f,0),new Vector3(-0.010f,1.75f,0),new Vector3(-0.008f, 2.02f,0),new Vector3(-0.018f, 2.19f,0)}, u => 0.0075f*(1f-0.5f*u), DarkSteel, 6, true, 0.5f); // rear spike
            m.Tube(new Vector3(0,1.40f,0), new Vector3(0,1.56f,0), 0.030f, 0.024f, DarkSteel, 10, true); // langet
            // Strips mirrored at x = ±0.026, running down the pole below the socket.
            foreach(int s in new[]{-1,1}) m.Box(new Vector3(s*0.026f,1.30f,0), new Vector3(0.006f,0.22f,0.014f), DarkSteel);
            // rivets: one small brass cabochon each side of the socket
            foreach(int s in new[]{-1,1}) m.Cabochon(new Vector3(s*0.030f,1.46f,0), Vector3.right*s, 0.005f, 0.005f, 0.003f, Brass, 6);
        }


        /// <summary>Halberd: pole, axe head + back hook, pike spike.</summary>
        static void Halberd(GearMesh m) {
            Pole(m, -0.55f, 1.55f, 0.021f, Wood(0.30f,0.20f,0.12f));
                // H lies 0.05 below the pole top; the socket built last spans 1.48..1.62 around
                // it.
                Vector3 H = new Vector3(0,1.50f,0);
            GearMat hm = new GearMat(new Color(0.34f,0.37f,0.41f), 0.6f, 0.4f);
            // The spike runs from 0.06 to 0.38 above H, tapering to 0.0015. The plate on the next
            // line adds a flat leaf from 0.14 to 0.38 in the X-Y plane.
            m.Tube(H+Vector3.up*0.06f, H+Vector3.up*0.38f, 0.014f, 0.0015f, hm, 8, true); // spike
            m.Plate(new List<Vector2>{new Vector2(-0.016f,0.20f), new Vector2(0,0.38f), new Vector2(0.016f,0.20f), new Vector2(0.012f,0.14f), new Vector2(-0.012f,0.14f)},
                H, Vector3.right, Vector3.up, 0.008f, hm, false, 1f);
            List<Vector2> sk = new List<Vector2>{ // axe head: bottom edge, cutting edge, top edge
                new Vector2(0.015f,-0.08f), new Vector2(0.07f,-0.105f), new Vector2(0.13f,-0.125f),
                new Vector2(0.17f,-0.125f), new Vector2(0.19f,-0.06f), new Vector2(0.20f,0f), new Vector2(0.195f,0.06f),
                new Vector2(0.17f,0.115f), new Vector2(0.12f,0.125f), new Vector2(0.07f,0.1f), new Vector2(0.015f,0.085f)};
            // Thickness falls from 0.017 at x = 0.015, beside the haft, to 0.002 at x ≥ 0.195,
            // thinning toward the cutting edge near x 0.20.
            m.PlateT(sk, H + Vector3.up*0f, Vector3.forward, Vector3.up,
                p => Mathf.Lerp(0.017f, 0.002f, Mathf.Clamp01((p.x-0.015f)/0.18f)), hm);
            // The hook runs toward −Z, rising from 0.02 to 0.04 above H and tapering to 0.002.
            m.Tube(H+Vector3.up*0.02f-Vector3.forward*0.02f, H+Vector3.up*0.04f-Vector3.forward*0.20f, 0.014f, 0.002f, DarkSteel, 8, true); // back hook
            m.Tube(H-Vector3.up*0.02f, H+Vector3.up*0.12f, 0.025f, 0.023f, DarkSteel, 10, true); // socket and langet base
        }

        // ---- bows and other set weapons ----

        /// <summary>Longbow: limbs span ±0.85 from the grip and bow forward of the string line.</summary>
        static void Longbow(GearMesh m) {
            GearMat yew = Wood(0.62f,0.38f,0.18f);
            int L = 24;
            List<Vector3> a = new List<Vector3>();
            // v runs from −1 to 1 in 24 steps. z = 0.11(1 − v²) − 0.11 is −0.11, the string line,
            // at both tips and 0 at the grip.
            for(int i=0;i<=L;i++) { float v = -1f + 2f*i/L; a.Add(new Vector3(0f, v*0.85f, 0.11f*(1f-v*v) - 0.11f)); }
            // The limb radius is 0.016 at the middle and 0.016 × 0.45 = 0.0072 at each tip.
            m.Path(a, u => 0.016f*(1f - 0.55f*Mathf.Abs(2f*u-1f)), yew, 8, true, 0.7f);
            m.Tube(new Vector3(0,-0.07f,0), new Vector3(0,0.07f,0), 0.019f, 0.019f, Leather(0.25f,0.16f,0.10f), 10, true); // riser grip
            List<Vector3> s = new List<Vector3>();
            // The string is 21 points on the straight line z = −0.11 between the tips.
            for(int i=0;i<=20;i++) s.Add(new Vector3(0f, -0.85f + 1.7f*i/20, -0.11f));
            m.Path(s, _ => 0.0025f, BowString, 4, true, 1f);
            // Nock balls sit at each tip, 0.005 forward of the string.
            foreach(float y in new[]{-0.85f, 0.85f}) m.Ball(new Vector3(0,y,-0.105f), 0.009f, GearMat.Wood(new Color(0.85f,0.8f,0.68f)), 8);
        }

        /// <summary>Hand Crossbow: stock, small steel prod with bowstring, nocked bolt.</summary>
        static void HandCrossbow(GearMesh m) {
            GearMat wood = Wood(0.38f,0.24f,0.14f);
            m.Box(new Vector3(0,0.12f,0.01f), new Vector3(0.05f,0.30f,0.06f), wood);
            m.Box(new Vector3(0,0.30f,0.01f), new Vector3(0.036f,0.06f,0.07f), Iron);
            m.Torus(new Vector3(0,0.34f,0.01f), Vector3.right, 0.026f, 0.005f, Iron, 14, 5);
            m.Box(new Vector3(0,-0.02f,0.01f), new Vector3(0.042f,0.10f,0.05f), Leather(0.22f,0.14f,0.10f));
            // The grip curves down and back toward −Z from the stock's lower end.
            m.Path(new[]{new Vector3(0,-0.02f,0), new Vector3(0,-0.08f,-0.03f), new Vector3(0,-0.12f,-0.05f)},
                _ => 0.016f, wood, 8, true, 0.8f);
            List<Vector3> bp = new List<Vector3>();
            // Prod of 13 points with x = 0.17t and y = 0.26 − 0.03t²; it arcs from y 0.26 at the
            // centre to 0.23 at the tips, x = ±0.17.
            for (int i = 0; i <= 12; i++) { float t = -1f + 2f*i/12f; bp.Add(new Vector3(t*0.17f, 0.26f - 0.03f*t*t, 0.02f)); }
            m.Path(bp, _ => 0.006f, ProdSteel, 6, true, 1f);
            foreach (int s in new[]{-1,1}) {
                List<Vector3> sl = new List<Vector3>();
                // Each string half runs from a prod tip to the nock point (0, 0.15, 0.025),
                // forming a V back to the bolt's start.
                for (int i = 0; i <= 6; i++) { float u = i/6f; sl.Add(Vector3.Lerp(new Vector3(s*0.17f, 0.23f, 0.02f), new Vector3(0,0.15f,0.025f), u)); }
                m.Path(sl, _ => 0.0015f, BowString, 4, true, 1f);
            }
            // The bolt spans y 0.15..0.30 in front of the string, with its iron head at 0.305.
            m.Tube(new Vector3(0,0.15f,0.035f), new Vector3(0,0.30f,0.035f), 0.004f, 0.004f, BoltWood, 6, true);
            m.Gem(new Vector3(0,0.305f,0.035f), Vector3.up, 0.006f, Iron, 4, 1.6f, 0.2f, 0.1f);
            m.Box(new Vector3(0,0.020f,-0.01f), new Vector3(0.008f,0.03f,0.025f), Iron);
        }

        /// <summary>Whip: wrapped handle with brass knob, a lash coiled in loops ending in a
        /// tip hanging below.</summary>
        static void Whip(GearMesh m) {
            GearMat leather = Leather(0.30f,0.18f,0.10f);
            m.Tube(new Vector3(0,-0.08f,0), new Vector3(0,0.12f,0), 0.016f, 0.012f, Leather(0.18f,0.10f,0.07f), 10, true);
            // Wrap rings every 0.018 from −0.07 up to the handle top.
            for (float v=-0.07f; v<0.12f; v+=0.018f) m.Torus(new Vector3(0,v,0), Vector3.up, 0.0155f, 0.003f, leather, 12, 4);
            m.Ball(new Vector3(0,-0.09f,0), 0.02f, Brass, 10);
            List<Vector3> w = new List<Vector3>();
            Vector3 cen = new Vector3(0,0.12f,0);
            // The first 9 lash points leave the handle top and arc 0.05 along +X with a 0.03 rise.
            for (int i = 0; i <= 8; i++) { float t = i/8f; w.Add(cen + new Vector3(0.05f*t, 0.030f*Mathf.Sin(t*Mathf.PI), 0)); }
            Vector3 co = new Vector3(0.12f,0.02f,0);
            // a0 is the angle from the coil centre co to the last point (0.05, 0.12): atan2(0.10,
            // −0.07).
            float a0 = Mathf.Atan2(w[w.Count-1].y - co.y, w[w.Count-1].x - co.x);
            // 90 points turning three times clockwise from a0. The radius of 0.1 wobbles by ±8%
            // and shrinks by 12% by the end; Y is stretched 1.15, and Z drifts from −0.02 to
            // +0.02.
            for(int i=1;i<=90;i++) { float t = i/90f, ang = a0 - t*Mathf.PI*2*3, r = 0.1f*(1f + 0.08f*Mathf.Sin(t*17f))*(1 - 0.12f*t);
                w.Add(co + new Vector3(Mathf.Cos(ang)*r, Mathf.Sin(ang)*r*1.15f, (t-0.5f)*0.04f)); }
            Vector3 tip = w[w.Count-1];
            // Ten tip points drop 0.16 with a slight sideways sway, giving 109 points in all.
            for(int i=1;i<=10;i++) { float t = i/10f;
                w.Add(tip + new Vector3(0.02f*Mathf.Sin(t*4), -0.16f*t, 0.01f*t)); }
            // The lash radius tapers from 0.008 to 0.002 along the whole path.
            m.Path(w, u => 0.008f*(1 - u*0.75f), leather, 6, true, 1f);
        }

        /// <summary>Trident: pole, bronze collar with rings, crossbar and three barbed tines.</summary>
        static void Trident(GearMesh m) {
            // The pole top is the head centre T at y 1.0.
            Pole(m, -0.7f, 1f, 0.018f, Wood(0.30f,0.24f,0.16f));
            Vector3 T = new Vector3(0,1.0f,0);
            GearMat tn = GearMat.Metal_(GearMat.Bronze, 0.6f);
            m.Tube(T-Vector3.up*0.04f, T+Vector3.up*0.04f, 0.022f, 0.020f, tn, 10, true);
            m.Torus(T-Vector3.up*0.045f, Vector3.up, 0.022f, 0.006f, tn, 14, 5);
            m.Torus(T+Vector3.up*0.045f, Vector3.up, 0.021f, 0.006f, tn, 14, 5);
            // Six leather rings from y 0.15 to 0.35 on the pole.
            for (int i = 0; i < 6; i++) m.Torus(new Vector3(0,0.15f+i*0.04f,0), Vector3.up, 0.0185f, 0.003f, Leather(0.2f,0.12f,0.08f), 12, 4);
            // The crossbar arcs between the outer tines at z = ±0.14, peaking 0.07 above T.
            m.Path(new[]{T+new Vector3(0,0.03f,-0.14f),T+new Vector3(0,0.07f,0),T+new Vector3(0,0.03f,0.14f)}, _ => 0.011f, tn, 6, true);
            float[] xo = {-0.14f,0f,0.14f};
            // i is the Z offset of a tine, not an index; the exact comparison with 0f picks out
            // the centre tine.
            foreach (float i in xo) {
                Vector3 p = T + new Vector3(0, i==0f ? 0.06f:0.03f, i);
                // The centre tine starts 0.06 above T and is 0.46 long, topping out at 1.52; the
                // side tines start at 0.03 and are 0.36 long, topping out at 1.39.
                m.Tube(p, p+Vector3.up*(i==0f ? 0.46f:0.36f), 0.011f, 0.0025f, tn, 8, true);
                // Each barb is a small triangle placed 0.08 (centre) or 0.07 (sides) below its
                // tine's top.
                m.Plate(new List<Vector2>{new Vector2(0,0),new Vector2(0.03f,-0.05f),new Vector2(0,-0.02f)}, p+Vector3.up*(i==0f?0.38f:0.29f), Vector3.forward, Vector3.up, 0.006f, tn, false);
            }
        }

    }
}
