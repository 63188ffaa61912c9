/*
 * Builds two procedural models by appending primitives to a GearMesh in place: a teal gemstone set
 * in a brass band with six prongs, and a bronze griffon figurine on a stone plinth. PotionKitFix
 * maps a string id to one of these builders and returns true only when it ran one, so callers can
 * fall back for any other id. IsKitFix tests whether an id appears in KitFixIds, and ScaleHead
 * rescales part of an already built mesh about a chosen point.
 */
using System;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        // ---- palette helpers -------------------------------------------------
        static GearMat brassM()  { return new GearMat(new Color(0.75f, 0.58f, 0.22f), 0.8f, 0.5f, 0f, "plate"); }
        static GearMat copperM() { return GearMat.Metal_(new Color(0.80f, 0.45f, 0.25f), 0.6f); }

        // ---- kit-fix registry -----------------------------------------------
        public static bool IsKitFix(string id) { return Array.IndexOf(KitFixIds, id) >= 0; }


        // =====================================================================
        //  helper: scale verts beyond xFrom about an anchor
        // =====================================================================
        public static void ScaleHead(GearMesh m, float xFrom, Vector3 c, float s)
        {
            // Each vertex is read and written once, in place, and no triangles are touched, so
            // faces that join moved and unmoved vertices are stretched rather than split.
            for (int i = 0; i < m.V.Count; i++)
            {
                Vector3 v = m.V[i];
                // The test is strict, so a vertex lying exactly at xFrom stays put. For example,
                // with c at the origin, s = 2 and xFrom = 0.5, the vertex (1,0,0) moves to (2,0,0)
                // while (0.5,0,0) does not move.
                if (v.x > xFrom)
                    m.V[i] = c + (v - c) * s;
            }
        }


        // =====================================================================
        //  KIT FIX — dispatch to the dedicated builders.
        // =====================================================================
        static bool PotionKitFix(GearMesh m, string id)
        {
            // Ids are matched exactly and are case-sensitive.
            switch (id)
            {
                case "GemOfSeeing":         GemSeeing(m);       return true;
                case "FigurineBronzeGriffon": GriffonFig(m);    return true;
            }
            // A null or unknown id matches no case and ends here, leaving the mesh unchanged.
            return false;
        }

        static void GemSeeing(GearMesh m)
        {
            // Teal gemstone in a brass band.
            GearMat teal = GearMat.Gem(new Color(0.30f, 0.78f, 0.90f), 0.45f);
            // This paler, smaller gem is drawn inside the main stone and raised 0.0105 above it,
            // with a radius of 0.0245 against 0.034.
            GearMat teal2= GearMat.Gem(new Color(0.55f, 0.90f, 0.98f), 0.60f);
            GearMat brass = GearMat.Metal_(GearMat.Gold, 0.55f);

            // Band disc with matching rubbed outer wall
            m.Lathe(V(0, 0, 0), Vector3.up, new[] {
                new Vector2(RingY,0),new Vector2(RingY,0.004f),
                new Vector2(0.024f,0.008f),new Vector2(0.009f,0.014f),new Vector2(0.007f,0.024f),
                new Vector2(0.016f,RingY),new Vector2(0.021f,0.036f) }, brass, 20);
            // This thin ring sits at height 0.004, level with the second lathe point, and rims the
            // band's base.
            m.Torus(V(0f, 0.004f, 0f), Vector3.up, 0.029f, 0.0022f, brass, 20, 4);

            // Gemstone — large, central, table-up
            Vector3 gAnchorY = V(0f, 0.07f, 0f);
            // Both gems share one anchor, so moving gAnchorY moves the whole stone together with
            // its inner gem.
            m.Gem(gAnchorY, Vector3.up, 0.034f, m: teal, facets: 12,
                  pavilion: 0.3f, table: 0.95f, crown: 0.78f, stretch: 1f);
            m.Gem(gAnchorY + V(0f, 0.0105f, 0f), Vector3.up, 0.0245f, m: teal2, facets: 12,
                  pavilion: 0.34f, table: 0.12f, crown: 0.58f, stretch: 1f);

            // Bronze prong collar — clasps the table so the gem seats up
            for (int p = 0; p < 6; p++)
            {
                // The six prongs are spaced π/3 (60°) apart and turned by 0.26 rad. For p = 1 this
                // gives pa ≈ 1.047 + 0.26 = 1.307 rad.
                float pa = p * Mathf.PI / 3f + 0.26f;
                // pd is a unit direction in the horizontal plane, so each multiplier below is a
                // radius from the vertical axis.
                Vector3 pd = V(Mathf.Cos(pa), 0f, Mathf.Sin(pa));
                // The radius runs 0.019, 0.03, 0.036 and back to 0.03 while the height climbs, so
                // each prong bows out and tips back in over the stone. Its thickness tapers from
                // 0.0036 to 0.0016 along u.
                m.Path(new[] { V(0, RingY + 0.004f, 0) + pd * 0.019f,
                               V(0, RingY + 0.02f, 0) + pd * 0.03f,
                               V(0, RingY + 0.037f, 0) + pd * 0.036f,
                               V(0, RingY + 0.05f, 0) + pd * 0.03f },
                       u => Mathf.Lerp(0.0036f, 0.0016f, u), brass, 6, true, 1f);
            }
            // Flush rim of the table gem
            m.Torus(V(0, RingY + 0.03f, 0), Vector3.up, 0.0345f, 0.0021f, brass, seg: 24, sides: 4);
        }

        // ---- bronze griffon figurine ---
        static void GriffonFig(GearMesh m)
        {
            GearMat bm = GearMat.Metal_(new Color(0.50f, 0.35f, 0.17f), 0.4f);
            GearMat bb = GearMat.Metal_(new Color(0.60f, 0.44f, 0.22f), 0.45f);
            GearMat bbr= GearMat.Metal_(new Color(0.70f, 0.55f, 0.28f), 0.50f);
            GearMat dk = GearMat.WeatheredStone(new Color(0.22f, 0.22f, 0.24f));
            GearMat gk = GearMat.Metal_(new Color(0.12f, 0.12f, 0.13f), 0.4f);

            // Stone plinth
            m.Box(V(0, 0.006f, -0.02f), V(0.100f, StrapThickF78, 0.22f), dk);
            // Dark plank over it
            m.Box(V(0, 0.0135f, -0.02f), V(0.090f, 0.003f, 0.205f), gk);
            // gy is added to the height of every body part below, so changing it raises or lowers
            // the whole griffon relative to the plinth.
            float gy = 0.015f;

            // Torso barrel
            m.Ellipsoid(V(0, gy + 0.04f, -0.01f),
                        V(0.022f, 0, 0), V(0, 0.022f, 0), V(0, 0, 0.05f),
                        bm, 18, -Mathf.PI/2, Mathf.PI/2, 0, 0, Mathf.PI*2);

            // Head
            m.Ellipsoid(V(0, gy + 0.046f, 0.026f),
                        V(0.026f, 0, 0), V(0, 0.027f, 0), V(0, 0, 0.026f),
                        bm, 16, -Mathf.PI/2, Mathf.PI/2, 0, 0, Mathf.PI*2);

            // Front paws, hind legs and wings per side
            foreach (float side in new[] { -1f, 1f })
            {
                // Multiplying x by side mirrors each part, so the same code builds the left (−1)
                // and right (+1) copies.
                m.Ellipsoid(V(side*0.022f, gy+0.034f, -0.036f), V(0.013f,0,0), V(0,0.024f,0), V(0,0,0.026f),
                            bm, 14, -Mathf.PI/2, Mathf.PI/2, 0, 0, Mathf.PI*2);
                m.Path(new[]{V(side*0.023f,gy+0.028f,-0.034f),V(side*0.024f,gy+0.016f,-0.026f),V(side*0.022f,gy+StrapThickF78,-0.046f),V(side*0.022f,gy+0.0035f,-0.04f)},
                       u=>Mathf.Lerp(0.0095f,0.0055f,u), bm,8, true,1f);
                m.Ellipsoid(V(side*0.022f,gy+0.0035f,-0.033f),V(0.0075f,0,0),V(0,0.0045f,0),V(0,0,0.0125f),bm,8,-Mathf.PI/2,Mathf.PI/2,0,0,Mathf.PI*2);

                // Hind legs
                m.Path(new[]{V(side*0.016f,gy+0.046f,RingY),V(side*0.016f,gy+0.028f,0.038f),V(side*0.015f,gy+StrapThickF78,0.046f)},
                       u=>Mathf.Lerp(0.0085f,0.0055f,u), bm,8, true,1f);
                m.Ellipsoid(V(side*0.015f,gy+0.0045f,0.052f),V(0.0075f,0,0),V(0,0.0045f,0),V(0,0,StrapThickF78),bm,8,-Mathf.PI/2,Mathf.PI/2,0,0,Mathf.PI*2);
                // k = −1, 0, 1 gives three talons per hind foot. Their x offset widens from
                // k·0.0042 at the root to k·0.0052 at the tip, so the talons splay.
                for (int k=-1;k<=1;k++)
                {
                    m.Tube(V(side*0.015f+k*0.0042f,gy+0.0045f,0.059f),
                           V(side*0.015f+k*0.0052f,gy+0.001f,0.0705f), 0.0026f, 0.0004f, bbr, 5, true);
                }

                // Wings — each extends from shoulder
                Vector3 o = V(side*0.02f, gy+0.058f, 0);
                // Normalizing here keeps the span factors below (0.040, 0.082) as true lengths
                // along the wing.
                Vector3 span = V(side*0.45f, 0.62f, -0.64f).normalized;
                // Projecting onto the plane normal to span and then normalizing makes chord a unit
                // vector perpendicular to span.
                Vector3 chord = Vector3.ProjectOnPlane(V(-side*0.10f,-0.3f,-1f),span).normalized;
                m.Wing(o, span, chord, 0.092f, 0.070f, 7, 0.0036f, bb);     // inner panel
                // The smaller panel is pushed outward by side·0.0015 and up by 0.002 so it sits on
                // the inner panel rather than sharing its surface.
                m.Wing(o+V(side*0.0015f,0.002f,0), span, chord, 0.062f, 0.045f, 6, 0.0036f, bm);  // shadow

                // Tapering quill tip + ball-tip
                m.Path(new[]{o, o+span*0.040f+V(0,0.006f,0.004f), o+span*0.082f},
                       u=>Mathf.Lerp(0.0065f,0.0035f,u), bm,8,true,1f);
                // The ball is centred on the last quill path point, o + span·0.082, so it caps the
                // tapered end.
                m.Ball(o+span*0.082f, 0.0045f, bbr, 6);
            }

            // Neck + collar
            m.Path(new[]{V(0,gy+0.056f,0.036f),V(0,gy+0.076f,0.048f),V(0,gy+0.092f,0.056f)},
                   u=>Mathf.Lerp(0.0165f,0.0125f,u), bm,12,true,1f);
            // The axis (0, 0.8, 0.6) already has unit length (0.64 + 0.36 = 1) and tilts the two
            // collar rings forward to ring the sloping neck.
            m.Torus(V(0,gy+0.066f,0.042f), V(0,0.8f,0.6f), 0.0185f, 0.0042f, bb,16,5);
            m.Torus(V(0,gy+0.072f,0.046f), V(0,0.8f,0.6f), 0.0165f, 0.0036f, bb,16,5);

            // Head at the top of the neck
            Vector3 bk = V(0,gy+0.100f,0.062f);
            // bk sits just above and ahead of the neck's last point (gy+0.092, 0.056), so the head
            // caps the neck.
            m.Ellipsoid(bk, V(0.0115f,0,0), V(0,0.0125f,0), V(0,0,0.0155f),
                        bm,14, -Mathf.PI/2, Mathf.PI/2, 0,0,Mathf.PI*2);
            // Nose cone
            m.Path(new[]{bk+V(0,-0.0005f,0.011f),bk+V(0,-0.001f,0.025f),bk+V(0,-0.0075f,0.032f)},
                   u=>Mathf.Lerp(0.0075f,0.0008f,u), bbr,8,true,1f);

            // This second mirrored pass adds the eyes, brow tubes and ears, all placed relative to
            // bk.
            foreach (float side in new[] { -1f, 1f })
            {
                m.Ball(bk+V(side*0.0072f,0.0035f,0.0105f),0.0027f, gk,6);
                m.Tube(bk+V(side*0.0045f,0.0075f,0.0135f),bk+V(side*0.0092f,0.006f,0.0115f),0.0016f,0.0016f,bb,4,true);

                // ears
                m.Path(new[]{bk+V(side*0.006f,0.011f,-0.004f),bk+V(side*StrapThickF78,RingR,-0.012f),bk+V(side*StrapThickF78,RingY,-0.020f)},
                       u=>Mathf.Lerp(0.0035f,0.0007f,u), bb,5,true,1f);
            }

            // Tail — feathers blown back
            m.Path(new[]{V(0,gy+0.044f,-0.056f),V(0,gy+RingY,-0.078f),V(0,gy+0.026f,-0.096f),V(0,gy+0.040f,-0.104f)},
                   u=>Mathf.Lerp(0.0062f,0.0032f,u), bm,8,true,1f);
            // This ellipsoid sits near the tail path's last point at z = −0.104 and forms a tuft
            // at its tip.
            m.Ellipsoid(V(0,gy+0.048f,-0.104f),V(0.0065f,0,0),V(0,0.011f,0),V(0,0,0.0065f),
                        bb,8,-Mathf.PI/2,Mathf.PI/2,0,0,Mathf.PI*2);
        }
    }
}
