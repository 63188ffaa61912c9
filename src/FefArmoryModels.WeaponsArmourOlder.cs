/*
 * Builds procedural meshes for held weapons, shields and worn armour (chest, legs and helm) from
 * GearMesh primitives such as tubes, lofts, paths, plates and ellipsoids. Weapon maps an id string
 * to one builder that fills a fresh mesh. Shield builds the geometry and also registers a
 * generator for its emblem texture, keyed by id and emblem. Chest and Legs read bone positions and
 * the body surface from a GearBody, wrap bone segments in Shell sleeves that follow that surface
 * when it exists, and pass every piece through Put, which re-centres it on its bone and adds it to
 * a GearDesign under a tune. The static IconMode flag is shared state: the two-argument Weapon
 * sets it, Pole reads it, and Weapon restores it afterwards. Helm writes its pieces straight into
 * a caller's mesh around a given head centre and radii.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Procedural meshes for held weapons and shields, plus the chest, leg and helm pieces of the armour sets, built on the GearMesh library.</summary>
    public static class FefArmoryModels
    {
        /// <summary>
        /// Global flag read only by Pole; the only writer is Weapon(id, icon), which sets it for
        /// one build and always sets it back to false.
        /// </summary>
        public static bool IconMode; // icon renders shorten polearm shafts so the head fits the frame

        /// <summary>
        /// Wood material: colour from the arguments, metal 0, smoothness 0.30 and the "woodgrain"
        /// texture tag; each call makes a new instance.
        /// </summary>
        private static GearMat Wood(float r, float g, float b) { return new GearMat(new Color(r, g, b), 0f, 0.30f, 0f, "woodgrain"); }
        /// <summary>
        /// Leather delegates to GearMat.Leather, so every leather part gets the same finish and
        /// only the colour changes.
        /// </summary>
        private static GearMat Leather(float r, float g, float b) { return GearMat.Leather(new Color(r, g, b)); }

        /// <summary>
        /// The finally block clears IconMode even if a builder throws, so a failed icon build
        /// cannot leave later held weapons with shortened poles.
        /// </summary>
        public static GearMesh Weapon(string id, bool icon) { IconMode = icon; try { return Weapon(id); } finally { IconMode = false; } }

        /// <summary>
        /// Each call returns a new mesh. An id that matches no case, null included, matches nothing
        /// in the switch and returns the empty mesh.
        /// </summary>
        public static GearMesh Weapon(string id)
        {
            var m = new GearMesh();
            switch (id)
            {
                case "Rapier": Rapier(m); break;
                case "Scimitar": Scimitar(m); break;
                case "Quarterstaff": Quarterstaff(m); break;
                case "Warhammer": Warhammer(m); break;
                case "Glaive": Glaive(m); break;
                case "Halberd": Halberd(m); break;
                case "Longbow": Longbow(m); break;
                case "HandCrossbow": HandCrossbow(m); break;
                case "Whip": Whip(m); break;
                case "Trident": Trident(m); break;
            }
            return m;
        }

        // ── blade helper: a thin, cambered, tapering strip rising from y0 ──
        private static readonly GearMat Steel = new GearMat(new Color(0.64f, 0.66f, 0.70f), 0.7f, 0.5f, 0f, "plate");
        /// <summary>
        /// DarkSteel keeps Steel's metal value but has a lower colour and smoothness; it is used
        /// for ferrules, bindings and rims.
        /// </summary>
        private static readonly GearMat DarkSteel = new GearMat(new Color(0.38f, 0.39f, 0.42f), 0.7f, 0.42f, 0f, "plate");
        private static readonly GearMat Brass = new GearMat(new Color(0.74f, 0.56f, 0.27f), 0.75f, 0.5f, 0f, "plate");
        private static readonly GearMat Iron = new GearMat(new Color(0.34f, 0.34f, 0.36f), 0.7f, 0.35f, 0f, "plate");
        /// <summary>
        /// Lofts 17 rings up +Y from y0 to y0+len: width (z) lerps w0→w1, thickness (x) falls to
        /// half at the tip, and curve pushes ring centres along z. The fuller argument does not
        /// affect the result.
        /// </summary>
        private static void Blade(GearMesh m, float y0, float len, float w0, float w1, float th, GearMat mat, float curve = 0f, bool fuller = true)
        {
            // Ring list fed to Loft, from the hilt end to the point.
            var r = new List<GearMesh.Ring>();
            // 16 segments give 17 rings, so the tip taper starting at t=0.82 is spread over about
            // three rings.
            int n = 16;
            for (int i = 0; i <= n; i++)
            {
                // t runs 0 at the hilt to 1 at the tip.
                float t = (float)i / n;
                // Past t=0.82 the width follows a quarter-circle toward the point. For example at
                // t=0.91, ((0.91−0.82)/0.18)²=0.25, so the factor is √0.75≈0.87. At t=1 the 0.02
                // floor leaves √0.02≈0.14 of the width instead of zero.
                float w = Mathf.Lerp(w0, w1, t) * (t > 0.82f ? Mathf.Sqrt(Mathf.Max(0.02f, 1f - Mathf.Pow((t - 0.82f) / 0.18f, 2))) : 1f);
                // The bulge grows as t·sin(tπ/2), so the base stays on the axis and the tip is
                // offset by the full curve value (0.09 for the scimitar).
                float bulge = curve * Mathf.Sin(t * Mathf.PI * 0.5f) * t;
                // The 0.0005 floor keeps every ring's half-width above zero even if w1 is zero.
                r.Add(new GearMesh.Ring(new Vector3(0, y0 + len * t, bulge), Vector3.right * th * (1f - 0.5f * t) * 0.5f, Vector3.forward * Mathf.Max(0.0005f, w * 0.5f)));
            }
            // The blade material copies the caller's colour and metal, raises smoothness by 0.1 up
            // to a cap of 0.7, and switches the texture tag to "blade".
            m.Loft(r, new GearMat(mat.C, mat.Metal, Mathf.Min(0.7f, mat.Smooth + 0.1f), 0f, "blade"), 8, true, true, 0f, Mathf.PI * 2, false);
        }

        // ── grip: leather-wrapped tube + pommel ball ──
        public static readonly GearMat BowString = new GearMat(new Color(0.88f, 0.84f, 0.72f), 0f, 0.2f, 0f, null);
        /// <summary>
        /// Prod steel for the hand crossbow limb; it is public, so other code can share the same
        /// instance.
        /// </summary>
        public static readonly GearMat ProdSteel = GearMat.Metal_(new Color(0.7f, 0.73f, 0.77f), 0.74f);
        /// <summary>
        /// Crossbow bolt shaft material, also public.
        /// </summary>
        public static readonly GearMat BoltWood = GearMat.Wood(new Color(0.6f, 0.5f, 0.35f));
        /// <summary>
        /// Emblem names in the order that emblem indices select them; index 0, "plain", draws no
        /// mark because Emblem falls to its default case.
        /// </summary>
        public static readonly string[] Emblems = { "plain", "dragon", "wolf", "tree", "sun", "raven", "tower" };
        /// <summary>
        /// Armour set names; IsHelm checks helm ids against this list, and the chest and leg ids
        /// carry the same prefixes.
        /// </summary>
        public static readonly string[] Sets = { "StuddedLeather", "ChainShirt", "Breastplate", "HalfPlate", "Plate" };
        /// <summary>
        /// A tube from y0 to y1 that tapers to 0.92r, leather rings every 0.016 starting 0.012
        /// above y0, and a pommel ball of radius 1.45r set 0.6r below y0.
        /// </summary>
        private static void Grip(GearMesh m, float y0, float y1, float r, GearMat wrap, GearMat pommel)
        {
            // The wrap material keeps the caller's colour but is made non-metallic, with
            // smoothness 0.30 and the "wrap" texture tag.
            m.Tube(new Vector3(0, y0), new Vector3(0, y1), r, r * 0.92f, new GearMat(wrap.C, 0f, 0.30f, 0f, "wrap"), 12, true);
            // The ring count follows the grip length. The rapier's 0.14 span gets about eight
            // rings; the exact count depends on float accumulation of the 0.016 step.
            for (float yy = y0 + 0.012f; yy < y1; yy += 0.016f) m.Torus(new Vector3(0, yy), Vector3.up, r * 1.02f, r * 0.22f, wrap, 12, 4);
            // The pommel sits partly inside the tube end, so the two overlap and no gap shows.
            m.Ball(new Vector3(0, y0 - r * 0.6f), r * 1.45f, pommel, 12);
        }

        // ── Rapier: needle point with a knuckle-ring cup guard, narrow hilt ──
        private static void Rapier(GearMesh m)
        {
            // The rapier grip ends at y=0.03, just below the crossguard bar at 0.035.
            Grip(m, -0.11f, 0.03f, 0.014f, Leather(0.15f, 0.10f, 0.08f), Steel);
            // The crossguard runs along z, the same axis the blade's width lies on.
            m.Tube(new Vector3(0, 0.035f, -0.1f), new Vector3(0, 0.035f, 0.1f), 0.006f, 0.006f, Steel, 8, true); // crossguard bar
            // Finial balls cap both ends of the crossguard at z=±0.1.
            m.Ball(new Vector3(0, 0.035f, -0.1f), 0.009f, Steel, 8);
            m.Ball(new Vector3(0, 0.035f, 0.1f), 0.009f, Steel, 8);
            // Points for the front guard ring, an arc in the y–z plane.
            var bowl = new List<Vector3>();
            // At a=0 the point is (y −0.14, z 0); at a=π/2 it is (y −0.0725, z 0.055); at a=π it
            // is (y −0.005, z 0). So the ring runs from below the pommel, out in front of the
            // grip, and up to the guard.
            for (int i = 0; i <= 12; i++) { float a = Mathf.PI * i / 12f; bowl.Add(new Vector3(0, -0.04f + 0.075f * Mathf.Sin(a) * 0f + Mathf.Lerp(-0.1f, 0.035f, (1f - Mathf.Cos(a)) * 0.5f), 0.055f * Mathf.Sin(a))); }
            // A constant radius of 0.0045 along the arc.
            m.Path(bowl, _ => 0.0045f, Steel, 6, true, 1f); // guard's front ring
            // The knuckle ring lies flat around the blade root, 0.01 above the crossguard.
            m.Torus(new Vector3(0, 0.045f, 0), Vector3.up, 0.032f, 0.004f, Steel, 18, 5); // knuckle ring
            // The lathe profile flares from radius 0.012 to 0.040 while rising 0.016, which makes
            // a shallow cup opening upward under the blade.
            m.Lathe(new Vector3(0, 0.035f, 0), Vector3.up, new[] { new Vector2(0.012f, 0f), new Vector2(0.035f, 0.012f), new Vector2(0.040f, 0.016f) }, Steel, 18, 1f, 1f); // dished cup base
            // The blade starts at 0.05, inside the cup, and narrows from 0.022 to 0.012 over 0.95;
            // it keeps the default zero curve.
            Blade(m, 0.05f, 0.95f, 0.022f, 0.012f, 0.006f, Steel);
        }

        // ── Scimitar: curved blade, small quillon guard ──
        private static void Scimitar(GearMesh m)
        {
            // The scimitar grip uses a brass pommel to match the quillon.
            Grip(m, -0.1f, 0.02f, 0.015f, Leather(0.35f, 0.15f, 0.10f), Brass);
            // The quillon box is longest along z (0.14), across the blade's width axis.
            m.Box(new Vector3(0, 0.03f, 0), new Vector3(0.022f, 0.016f, 0.14f), Brass); // single straight quillon
            // The scimitar blade widens toward the tip (0.034→0.05) and curves by 0.09 along z;
            // the rounded taper still closes it to a point.
            Blade(m, 0.035f, 0.68f, 0.034f, 0.05f, 0.007f, Steel, 0.09f, false);
        }

        // ── Quarterstaff: two-hand weapon, both ends shod ──
        private static void Quarterstaff(GearMesh m)
        {
            // A single wood material shared by the shaft.
            var wood = Wood(0.45f, 0.31f, 0.18f);
            // The shaft is 1.8 long and centred on the origin, so the hands sit at the middle.
            m.Tube(new Vector3(0, -0.9f), new Vector3(0, 0.9f), 0.021f, 0.021f, wood, 12, true);
            // iron shod-ends capping the tips
            foreach (float ey in new float[] { -0.9f, 0.9f })
                m.Tube(new Vector3(0, ey - Mathf.Sign(ey) * 0.06f), new Vector3(0, ey + Mathf.Sign(ey) * 0.005f), 0.024f, 0.024f, Iron, 12, true);
            // a leather handling band at each end of the grip
            foreach (float bb in new float[] { -0.12f, 0.12f }) m.Tube(new Vector3(0, bb - 0.06f), new Vector3(0, bb + 0.06f), 0.0235f, 0.0235f, Leather(0.25f, 0.15f, 0.1f), 12, true);
        }

        // ── Warhammer: block head with a pick and a top spike on a long shaft ──
        private static void Warhammer(GearMesh m)
        {
            // Darker wood for the hammer haft.
            var wood = Wood(0.32f, 0.20f, 0.12f);
            // The grip covers y −0.14 to 0.05, and the wooden haft continues from 0.05.
            Grip(m, -0.14f, 0.05f, 0.017f, Leather(0.2f, 0.13f, 0.09f), Iron);
            // The haft tapers slightly from 0.017 to 0.015 up to the head at y=0.5.
            m.Tube(new Vector3(0, 0.05f), new Vector3(0, 0.5f), 0.017f, 0.015f, wood, 10, true);
            // head: a block lofted along z, slightly taller than wide
            var hp = new Vector3(0, 0.5f);
            // z stations for the head rings, from the pick side (−0.035) to the striking face
            // (0.115). Each entry pairs by index with ringR, so the two arrays must stay the same
            // length.
            float[] ringZ = { -0.035f, 0f, 0.06f, 0.095f, 0.11f, 0.115f };
            // Radii per station: the head narrows to 0.026 mid-block, swells to 0.037 near the
            // face, then closes to 0.030 at the face end.
            float[] ringR = { 0.026f, 0.030f, 0.026f, 0.036f, 0.037f, 0.030f };
            // Ring list lofted into the head.
            var head = new List<GearMesh.Ring>();
            // One ring per z station.
            for (int i = 0; i < ringZ.Length; i++)
                head.Add(new GearMesh.Ring(hp + Vector3.forward * ringZ[i], Vector3.right * ringR[i], Vector3.up * ringR[i] * 1.08f));
            // The head is lofted as a closed block along +z.
            m.Loft(head, Steel, 8, true, true, 0f, Mathf.PI * 2, false);
            // The binding ring lies flat where the haft meets the head.
            m.Torus(hp, Vector3.up, 0.030f, 0.008f, DarkSteel, 16, 6); // binding ring
            // Brass studs on the two x sides of the head, 0.029 from the centre.
            m.Cabochon(hp + Vector3.right * 0.029f, Vector3.right, 0.007f, 0.007f, 0.004f, Brass, 8);
            // A mirror of the stud above, facing −x.
            m.Cabochon(hp + Vector3.right * (-0.029f), -Vector3.right, 0.007f, 0.007f, 0.004f, Brass, 8);
            // pick
            m.Path(new[] { hp + Vector3.forward * -0.030f, hp + new Vector3(0, -0.005f, -0.09f), hp + new Vector3(0, -0.03f, -0.15f) }, u => 0.018f * (1f - u * 0.9f), Steel, 8, true, 1f);
            // The spike rises from 0.045 above the head centre along +Y.
            m.Gem(hp + Vector3.up * 0.045f, Vector3.up, 0.018f, Steel, 4, 1.5f, 0.3f, 0.1f, 1f); // spike top
            // Two langets at x=±0.019, centred 0.08 below the head and 0.12 tall, clasp the top of
            // the haft.
            foreach (int s in new[] { -1, 1 }) m.Box(hp + new Vector3(s * 0.019f, -0.08f), new Vector3(0.004f, 0.12f, 0.02f), DarkSteel); // reinforcing langets
        }

        // ═══ Polearms: long way (shaft along +Y, taped wood) ═══
        private static void Pole(GearMesh m, float bottom, float top, float r, GearMat wood)
        {
            // In icon mode the shaft below top is capped at 0.8. For the glaive, bottom −0.55 and
            // top 1.45 become bottom 0.65, which also turns off the grip wrap below.
            if (IconMode) bottom = Mathf.Max(bottom, top - 0.8f); // fit the framing camera; the held mesh keeps its true reach
            // The shaft tapers to 0.92r toward the top.
            m.Tube(new Vector3(0, bottom), new Vector3(0, top), r, r * 0.92f, wood, 10, true); // slight taper toward tip
            // The butt cap always follows the adjusted bottom, so icon views still show a capped
            // end.
            m.Tube(new Vector3(0, bottom - 0.04f), new Vector3(0, bottom + 0.02f), r * 1.1f, r * 1.15f, Iron, 10, true); // butt cap
            // The wrap spans y −0.07..0.07 around the origin, so it is added only when the shaft
            // reaches below −0.07.
            if (bottom < -0.07f) m.Tube(new Vector3(0, -0.07f), new Vector3(0, 0.07f), r * 1.08f, r * 1.08f, Leather(0.22f, 0.14f, 0.1f), 10, true); // grip wrap (skipped on head-only views whose pole is all above origin)
        }

        // ── Glaive: long single-edged polearm blade ──
        private static void Glaive(GearMesh m)
        {
            // The glaive shaft is 2.0 long in held view and reaches 1.45 up.
            Pole(m, -0.55f, 1.45f, 0.020f, Wood(0.35f, 0.24f, 0.14f));
            // The ferrule bridges y 1.40..1.50, covering the shaft top and the blade root.
            m.Tube(new Vector3(0, 1.40f), new Vector3(0, 1.50f), 0.024f, 0.022f, DarkSteel, 10, true); // socket ferrule
            // The leaf profile, given as 2D points from the root at y=0 to the tip at 0.46; x is
            // positive on the edge side (to 0.05) and negative on the back (to −0.045).
            var prof = new List<Vector2> {
                new Vector2(-0.02f, 0f), new Vector2(0.03f, 0f), new Vector2(0.05f, 0.18f), new Vector2(0.04f, 0.34f),
                new Vector2(-0.005f, 0.46f), new Vector2(-0.02f, 0.3f), new Vector2(-0.045f, 0.12f), new Vector2(-0.02f, 0.08f) };
            // The profile is placed at y=1.50, the top of the ferrule, with a thickness of 0.008.
            m.Plate(prof, new Vector3(0, 1.50f), Vector3.forward, Vector3.up, 0.008f, Steel, true); // leaf blade
        }

        // ── Halberd: axe blade with rear beard and a top spike, on a long poll ──
        private static void Halberd(GearMesh m)
        {
            // The halberd shaft reaches 1.55, slightly above the socket base at 1.50.
            Pole(m, -0.55f, 1.55f, 0.021f, Wood(0.30f, 0.20f, 0.12f));
            // All head parts are positioned relative to this point.
            var tip = new Vector3(0, 1.50f);
            // The spear point is a cone-like tube, 0.32 long, narrowing from 0.012 to 0.002.
            m.Tube(tip, tip + Vector3.up * 0.32f, 0.012f, 0.002f, Steel, 8, true); // spear point
            // main axe blade facing +x
            var axe = new List<Vector2> { new Vector2(0.01f, -0.06f), new Vector2(0.16f, -0.10f), new Vector2(0.20f, 0.02f), new Vector2(0.17f, 0.14f), new Vector2(0.01f, 0.10f) };
            // The axe blade is placed 0.05 above the socket base and spans 0.20 out on the
            // positive profile side.
            m.Plate(axe, tip + Vector3.up * 0.05f, Vector3.forward, Vector3.up, 0.008f, Steel, true);
            // rear beard (hook) facing -x, shorter and taller
            var beard = new List<Vector2> { new Vector2(-0.01f, 0.07f), new Vector2(-0.12f, 0.10f), new Vector2(-0.16f, 0.16f), new Vector2(-0.10f, 0.06f), new Vector2(-0.01f, 0f) };
            // The beard uses the same origin and plane as the axe but on the negative profile
            // side, in DarkSteel.
            m.Plate(beard, tip + Vector3.up * 0.05f, Vector3.forward, Vector3.up, 0.008f, DarkSteel, true);
            // socket collar at the blade root
            m.Tube(tip - Vector3.up * 0.02f, tip + Vector3.up * 0.12f, 0.025f, 0.023f, DarkSteel, 10, true);
        }

        // ── Longbow: tall D-limbs strung with a cord; grip is at the origin, bow bows -z ──
        private static void Longbow(GearMesh m)
        {
            // Light wood for the bow limbs.
            var wood = Wood(0.62f, 0.38f, 0.18f);
            // Centre line of the bow, from the bottom tip to the top tip.
            var prof = new List<Vector3>();
            // 24 segments give 25 centre-line points.
            int n = 24;
            // Builds the limb centre line from the bottom tip to the top tip.
            for (int i = 0; i <= n; i++)
            {
                // t runs from −1 at the bottom tip through 0 at the grip to +1 at the top tip.
                float t = -1f + 2f * i / n; // -1 bottom limb, +1 top limb
                // z = 0.11(1−t²) − 0.11 is 0 at the grip and −0.11 at both tips (±0.85 in y), so
                // the string at z=−0.11 meets the tips exactly.
                prof.Add(new Vector3(0, t * 0.85f, 0.11f * (1f - t * t) - 0.11f)); // limb tips at ±85cm, tips bent back
            }
            // The radius is 0.016 at the middle (u=0.5) and 0.016·0.45=0.0072 at each end, so the
            // limbs thin toward the nocks.
            m.Path(prof, u => 0.016f * (1f - 0.55f * Mathf.Abs(2f * u - 1f)), wood, 8, true, 0.7f); // tapering round limb cast
            // The leather grip covers y −0.07..0.07 at the origin, over the thickest part of the
            // limb.
            m.Tube(new Vector3(0, -0.07f), new Vector3(0, 0.07f), 0.019f, 0.019f, Leather(0.25f, 0.16f, 0.1f), 10, true); // grip
            // the string: straight taut path from one nock to the other
            var str = new List<Vector3>();
            // 21 points on a straight line from nock to nock at z=−0.11.
            for (int i = 0; i <= 20; i++) str.Add(new Vector3(0, -0.85f + 1.7f * i / 20f, -0.11f));
            // The string is a thin constant-radius path of 0.0025.
            m.Path(str, _ => 0.0025f, BowString, 4, true, 1f);
            // The nocks sit at the tips, 0.005 in front of the string plane so they cover its
            // ends.
            foreach (float y in new[] { -0.85f, 0.85f }) m.Ball(new Vector3(0, y, -0.105f), 0.009f, GearMat.Wood(new Color(0.85f, 0.8f, 0.68f)), 8); // bone nocks
        }

        // ── Hand Crossbow: short stock + a steel prod whose string meets at the nut ──
        private static void HandCrossbow(GearMesh m)
        {
            // Wood shared by the stock and the pistol grip.
            var wood = Wood(0.38f, 0.24f, 0.14f);
            // stock (long axis = Y, pointing forward/up), 30cm
            m.Box(new Vector3(0, 0.12f, 0.01f), new Vector3(0.028f, 0.30f, 0.04f), wood);
            // pistol grip
            m.Path(new[] { new Vector3(0, -0.02f), new Vector3(0, -0.08f, -0.03f), new Vector3(0, -0.12f, -0.05f) }, _ => 0.016f, wood, 8, true, 0.8f);
            // prod: one limb across the stock, tips bent back
            var limbL = new List<Vector3>();
            // The limb spans x ±0.17 at z 0.02; y = 0.26 − 0.03t² puts the centre at 0.26 and the
            // tips at 0.23, the height where the strings start.
            for (int i = 0; i <= 12; i++) { float t = -1f + 2f * i / 12f; limbL.Add(new Vector3(t * 0.17f, 0.26f - 0.03f * t * t, 0.02f)); }
            // The limb is a constant radius of 0.006 along the curve.
            m.Path(limbL, _ => 0.006f, ProdSteel, 6, true, 1f); // stout limb cast
            // bowstring: from each limb tip (y=0.23) down to the nut (y=0.15) — a visible V
            foreach (int s in new[] { -1, 1 })
            { var sl = new List<Vector3>(); for (int i = 0; i <= 6; i++) { float t = i / 6f; sl.Add(Vector3.Lerp(new Vector3(s * 0.17f, 0.23f, 0.02f), new Vector3(0, 0.15f, 0.025f), t)); }
              // Each half-string runs in 7 points from a limb tip to the nut at (0, 0.15, 0.025),
              // forming the V.
              m.Path(sl, _ => 0.0015f, BowString, 4, true, 1f); }
            // bolt resting along the stock
            m.Tube(new Vector3(0, 0.15f, 0.035f), new Vector3(0, 0.30f, 0.035f), 0.004f, 0.004f, BoltWood, 6, true);
            // The bolt head sits at y 0.305, just past the shaft's end at 0.30.
            m.Gem(new Vector3(0, 0.305f, 0.035f), Vector3.up, 0.006f, Iron, 4, 1.6f, 0.2f, 0.1f, 1f); // bolt head
            // The trigger plate is a small iron box below the stock's front end, behind the pistol
            // grip.
            m.Box(new Vector3(0, 0.02f, -0.01f), new Vector3(0.008f, 0.03f, 0.025f), Iron); // trigger plate
        }

        // ── Whip: wrapped handle + looped lash + hanging tail ──
        private static void Whip(GearMesh m)
        {
            // The hide colour is shared by the hand-wrap rings and the lash.
            var hide = Leather(0.3f, 0.18f, 0.1f);
            // The handle tapers from 0.016 to 0.012 toward the lash end at y=0.12.
            m.Tube(new Vector3(0, -0.08f), new Vector3(0, 0.12f), 0.016f, 0.012f, Leather(0.18f, 0.1f, 0.07f), 10, true); // handle
            // Rings every 0.018 from −0.07 while below 0.12, just outside the handle's radius.
            for (float yy = -0.07f; yy < 0.12f; yy += 0.018f) m.Torus(new Vector3(0, yy), Vector3.up, 0.0155f, 0.003f, hide, 12, 4); // hand-wrap
            // The pommel knob caps the handle bottom at −0.09.
            m.Ball(new Vector3(0, -0.09f), 0.020f, Brass, 10); // pommel knob
            // lash emerges and arcs out to the loop
            var path = new List<Vector3>();
            // The lash starts at the handle top.
            Vector3 emerge = new Vector3(0, 0.12f);
            // Nine points arc 0.05 along +x, rising 0.03 at the midpoint and returning to y=0.12
            // at the end.
            for (int i = 0; i <= 8; i++) { float t = i / 8f; path.Add(emerge + new Vector3(0.05f * t, 0.03f * Mathf.Sin(t * Mathf.PI), 0)); }
            // the loop: three revolutions, tightening slightly
            Vector3 c = new Vector3(0.12f, 0.02f);
            // The loop starts at the angle of the lash's last point as seen from the loop centre
            // (0.12, 0.02), so the spiral continues in that direction; that point is about 0.122
            // from the centre, while the loop begins at about 0.10.
            float a0 = Mathf.Atan2(path[path.Count - 1].y - c.y, path[path.Count - 1].x - c.x);
            // 90 steps over three turns give 30 samples per revolution.
            for (int i = 1; i <= 90; i++)
            {
                // t runs 1/90..1 across the loop.
                float t = i / 90f;
                // The angle decreases, so the loop turns clockwise in x–y for a total of 6π.
                float a = a0 - t * Mathf.PI * 2f * 3f;
                // The radius is 0.10 with an ±8% wobble from sin(17t) and shrinks linearly to 88%
                // by the last turn.
                float rr = 0.10f * (1f + 0.08f * Mathf.Sin(t * 17f)) * (1f - 0.12f * t);
                // y is stretched by 1.15 and z moves from −0.02 to +0.02 across the loop, so
                // successive turns do not overlap.
                path.Add(c + new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr * 1.15f, (t - 0.5f) * 0.04f));
            }
            // hanging end
            Vector3 tip = path[path.Count - 1];
            // The tail hangs 0.16 below the loop's end with a small sideways sway in x.
            for (int i = 1; i <= 10; i++) { float t = i / 10f; path.Add(tip + new Vector3(0.02f * Mathf.Sin(t * 4f), -0.16f * t, 0.01f * t)); }
            // Lash radius is 0.008 at the handle and 0.008·0.25=0.002 at the tail end.
            m.Path(path, u => 0.008f * (1f - u * 0.75f), hide, 6, true, 1f);
        }

        // ── Trident: bronze head with three barbed prongs on a long shaft ──
        private static void Trident(GearMesh m)
        {
            // The trident shaft reaches from −0.7 up to 1.0; in icon mode Pole raises its bottom
            // to 0.2.
            Pole(m, -0.7f, 1f, 0.018f, Wood(0.30f, 0.24f, 0.16f));
            // The junction of the shaft top and the head.
            var j = new Vector3(0, 1.00f);
            // Although named steel, this is a bronze metal material shared by every head part.
            var steel = GearMat.Metal_(GearMat.Bronze, 0.6f);
            // The socket spans ±0.04 around the junction.
            m.Tube(j - Vector3.up * 0.04f, j + Vector3.up * 0.04f, 0.022f, 0.02f, steel, 10, true); // head socket
            // The crossbar runs along z from −0.10 to +0.10, bowing up 0.05 at the centre.
            m.Path(new[] { j + new Vector3(0, 0.03f, -0.10f), j + new Vector3(0, 0.05f), j + new Vector3(0, 0.03f, 0.10f) }, _ => 0.008f, steel, 6, true, 1f); // crossbar
            // dx is a z offset: the outer prongs rise from the crossbar ends and the centre prong
            // from its middle.
            foreach (float dx in new[] { -0.10f, 0f, 0.10f })
            {
                // The centre prong's base is 0.04 above the junction, where the bar peaks; the
                // outer bases are at 0.03, level with the bar ends.
                var bp = j + new Vector3(0, dx == 0f ? 0.04f : 0.03f, dx); // centre prong seats higher
                // Prongs are 0.30 (centre) or 0.24 (outer) tall and taper to 0.002.
                m.Tube(bp, bp + Vector3.up * (dx == 0f ? 0.30f : 0.24f), 0.008f, 0.002f, steel, 8, true);
                // Each barb is a small triangle plate set 0.05 (centre) or 0.04 (outer) below its
                // prong's tip.
                m.Plate(new List<Vector2> { new Vector2(0, 0), new Vector2(0.018f, -0.03f), new Vector2(0, -0.012f) },
                    bp + Vector3.up * (dx == 0f ? 0.25f : 0.20f), Vector3.forward, Vector3.up, 0.004f, steel, false); // barb
            }
        }

        // ═══ Shields: centred on the origin, face facing +z (away from the arm) ═══
        /// <summary>Builds a round, heater or tower shield whose face carries a generated emblem texture.</summary>
        public static GearMesh Shield(string id, int emblem)
        {
            // Each call builds a new mesh.
            var m = new GearMesh();
            // The texture tag is built from both id and emblem, so each pair has its own texture
            // key.
            var face = new GearMat(Color.white, 0f, 0.25f, 0f, "shield_" + id + "_" + emblem);
            // Registers a generator under that key; indexer assignment replaces any earlier one.
            // The key keeps the raw emblem, but drawing clamps it to 0..6, so for example emblem 9
            // draws "tower" and a negative value draws "plain".
            GearTex.Custom[face.Tex] = () => ShieldTex(id, Mathf.Clamp(emblem, 0, Emblems.Length - 1));
            // Any id other than the two named cases, including an unknown one, builds a tower
            // shield.
            switch (id)
            {
                // A round shield 0.38 in radius whose painted face is a triangulated dome.
                case "RoundShield":
                {
                    // shallow dome of rings bulging forward, painted face as its own submesh
                    float rad = 0.38f; int bx = m.Sub(face);
                    // 7 rings of 40 vertices; ring 0 collapses to the centre point.
                    int no = 7, ng = 40;
                    // Vertex indices by ring and angle, used to stitch the quads.
                    var ringVert = new int[no + 1, ng];
                    // Builds the dome vertices ring by ring.
                    for (int i = 0; i <= no; i++)
                    {
                        // t is the ring's radial fraction, 0 at the centre and 1 at the rim.
                        float t = i / (float)no;
                        // Walks the 40 angles of the current ring.
                        for (int j = 0; j < ng; j++)
                        {
                            // rr grows linearly, so rings are evenly spaced in radius.
                            float a = Mathf.PI * 2 * j / ng, rr = rad * t;
                            // Depth 0.04(1−t²) makes the centre bulge 0.04 forward and brings the
                            // rim to z=0.
                            Vector3 p = new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0.04f * (1f - t * t));
                            // The normal tilts outward by up to 0.2 at the rim before normalising,
                            // which roughly matches the dome slope.
                            Vector3 nn = new Vector3(Mathf.Cos(a) * 0.2f * t, Mathf.Sin(a) * 0.2f * t, 1f).normalized;
                            // UV maps the disc to exactly 0..1; u is mirrored in x so the emblem
                            // reads correctly from the front.
                            ringVert[i, j] = m.Vert(p, nn, new Vector2(0.5f - p.x / (2f * rad), p.y / (2f * rad) + 0.5f));
                        }
                    }
                    // Stitches neighbouring rings into faces.
                    for (int i = 0; i < no; i++)
                        for (int j = 0; j < ng; j++)
                        {
                            // j2 wraps from 39 back to 0 to close each ring.
                            int j2 = (j + 1) % ng;
                            // Ring 0 is a single point, so the first band is a fan of triangles
                            // around vertex [0,0] and the other coincident centre vertices are
                            // unused.
                            if (i == 0) m.Tri(bx, ringVert[0, 0], ringVert[1, j], ringVert[1, j2]);
                            else m.Quad(bx, ringVert[i, j], ringVert[i + 1, j], ringVert[i + 1, j2], ringVert[i, j2]);
                        }
                    // iron rim flush with the face
                    m.Torus(Vector3.zero, Vector3.forward, rad, 0.012f, Iron, 48, 6);
                    // central boss
                    m.Ellipsoid(new Vector3(0, 0, 0.04f), Vector3.right * 0.08f, Vector3.up * 0.08f, Vector3.forward * 0.06f, Steel, 18, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                    // wooden back
                    m.Ellipsoid(Vector3.zero, Vector3.right * rad, Vector3.up * rad, Vector3.forward * 0.02f, Wood(0.35f, 0.24f, 0.15f), 24, -Mathf.PI * 0.5f, 0f, 0, 0f, Mathf.PI * 2, false);
                    // Skips the heater and tower cases.
                    break;
                }
                // A heater shield with a flat top and curved sides meeting in a point.
                case "HeaterShield":
                {
                    // flat top, curved sides meeting in a point at the bottom
                    var arc = new List<Vector2>();
                    // The right edge goes from (0.27, 0.20) at a=0 down to the point (0, −0.32) at
                    // a=π/2.
                    for (int i = 0; i <= 20; i++) { float t = (float)i / 20f, a = Mathf.Lerp(0f, Mathf.PI * 0.5f, t); arc.Add(new Vector2(0.27f * Mathf.Cos(a), 0.20f - 0.52f * Mathf.Sin(a))); }
                    // The left edge goes back up from the point to (−0.27, 0.20), so the bottom
                    // point appears twice in the outline.
                    for (int i = 20; i >= 0; i--) { float t = (float)i / 20f, a = Mathf.Lerp(0f, Mathf.PI * 0.5f, t); arc.Add(new Vector2(-0.27f * Mathf.Cos(a), 0.20f - 0.52f * Mathf.Sin(a))); }
                    // The two top corners at y 0.28 finish the outline; ShieldPlate closes it back
                    // to the first point.
                    arc.Add(new Vector2(-0.27f, 0.28f)); arc.Add(new Vector2(0.27f, 0.28f));
                    // A face bow of 0.03 with an iron rim.
                    ShieldPlate(m, arc, 0.03f, face, Iron);
                    // Skips the tower case.
                    break;
                }
                // Covers "TowerShield" and every unrecognised id.
                default: // TowerShield: tall flat board with clipped top corners
                {
                    // The board is 0.60 wide at the foot, 0.66 at the shoulders and 1.28 tall,
                    // with the corners cut at y=0.55.
                    var outline = new List<Vector2> { new Vector2(-0.30f, -0.62f), new Vector2(0.30f, -0.62f), new Vector2(0.33f, 0.55f), new Vector2(0.22f, 0.66f), new Vector2(-0.22f, 0.66f), new Vector2(-0.33f, 0.55f) };
                    // A deeper bow (0.04) than the heater, with a dark steel rim.
                    ShieldPlate(m, outline, 0.04f, face, DarkSteel);
                    // Four rivet pairs down both sides.
                    for (int i = 0; i < 4; i++) // side rivets
                    {
                        // Rows at y −0.45, −0.12, 0.21 and 0.54, each 0.33 apart.
                        float y = -0.45f + i * 0.33f;
                        // Rivets sit at z 0.045, in front of the face plane.
                        m.Ball(new Vector3(-0.27f, y, 0.045f), 0.014f, Steel, 8);
                        // The mirrored rivet at +x.
                        m.Ball(new Vector3(0.27f, y, 0.045f), 0.014f, Steel, 8);
                    }
                    // Ends the tower case.
                    break;
                }
            }
            // shared back strap
            m.Box(new Vector3(0, 0.05f, -0.03f), new Vector3(0.18f, 0.04f, 0.012f), Leather(0.25f, 0.16f, 0.1f));
            // All three shapes get the leather back strap before returning.
            return m;
        }

        /// <summary>Flat emblemed shield plate with a slight sideways curve, plus a rim and a wooden back.</summary>
        private static void ShieldPlate(GearMesh m, List<Vector2> outline, float curve, GearMat face, GearMat rim)
        {
            // A separate submesh lets the front face alone take the emblem texture.
            int bx = m.Sub(face); // front face is its own submesh so it carries the emblem texture
            // c is the average of the outline points, not the area centroid; repeated points, like
            // the heater's doubled tip, pull it toward themselves.
            Vector2 c = Vector2.zero; foreach (var o in outline) c += o; c /= outline.Count;
            // maxX is the outline's largest |x|, used to normalise the sideways bow.
            float maxX = 0; foreach (var o in outline) maxX = Mathf.Max(maxX, Mathf.Abs(o.x));
            // Adds curve·(1−(x/maxX)²) to z: the centre line bows forward by curve and the side
            // edges sit at z. The 0.01 floor avoids dividing by zero. Heater example: at x=0.135
            // the offset is 0.03·0.75=0.0225.
            Vector3 P(Vector2 o, float z) { return new Vector3(o.x, o.y, z + curve * (1f - Mathf.Pow(o.x / Mathf.Max(0.01f, maxX), 2))); }
            // face (fan); UV maps the outline's bounds onto the emblem texture
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
            // Bounding box of the outline.
            foreach (var o in outline) { lo = Vector2.Min(lo, o); hi = Vector2.Max(hi, o); }
            // span is 1.1× the shorter bbox side, so that side fills about 91% of the texture and
            // the longer side runs past 0..1. Tower: width 0.66 and height 1.28 give span 0.726
            // and v from about −0.38 to 1.38.
            Vector2 mid = (lo + hi) * 0.5f; float span = Mathf.Min(hi.x - lo.x, hi.y - lo.y) * 1.1f;
            // Indices of the outline's face vertices, in outline order.
            var fv = new List<int>();
            // The fan centre, with its UV computed the same way as the outline vertices.
            int centre = m.Vert(P(c, 0.008f), Vector3.forward, new Vector2(0.5f - (c.x - mid.x) / span, (c.y - mid.y) / span + 0.5f));
            // Each edge normal leans sideways by x·curve·4 before normalising, which roughly
            // follows the sideways bow.
            foreach (var o in outline) fv.Add(m.Vert(P(o, 0.008f), (Vector3.forward + new Vector3(o.x, 0, 0) * curve * 4).normalized, new Vector2(0.5f - (o.x - mid.x) / span, (o.y - mid.y) / span + 0.5f)));
            // The fan wraps from the last vertex back to the first, closing the face.
            for (int i = 0; i < fv.Count; i++) m.Tri(bx, centre, fv[i], fv[(i + 1) % fv.Count]);
            // rim: closed tube along the outline
            var rimPts = new List<Vector3>();
            // Rim points lie on the same bowed surface as the face edge.
            foreach (var o in outline) rimPts.Add(P(o, 0.008f));
            // Repeating the first point makes the rim path a closed loop.
            rimPts.Add(rimPts[0]);
            // The rim's radius is 0.011, a little wider than the 0.008 face offset.
            m.Path(rimPts, _ => 0.011f, rim, 6, false, 1f);
            // wooden back plate
            var back = new List<Vector2>();
            // The back plate is scaled to 98% so its edge stays inside the rim.
            foreach (var o in outline) back.Add(o * 0.98f);
            // The back is 0.012 thick, set just behind the face, and is not bowed.
            m.Plate(back, new Vector3(0, 0, -0.004f), Vector3.right, Vector3.up, 0.012f, Wood(0.32f, 0.22f, 0.14f), false);
        }

        /// <summary>
        /// Fills a 128×128 texture with the field colour, the emblem mask and, on round shields,
        /// board seams.
        /// </summary>
        private static Texture2D ShieldTex(string id, int emblem)
        {
            // The texture name matches the key under which Shield registers this generator.
            var t = GearTex.New(128, 128, "shield_" + id + "_" + emblem);
            // Clamp mode makes UVs outside 0..1 (the long axis of heater and tower faces) repeat
            // the border pixels instead of tiling the emblem.
            t.wrapMode = TextureWrapMode.Clamp;
            // Pixel buffer in row-major order.
            var px = new Color[128 * 128];
            // Field colour: dark slate for the tower, red for the heater, ochre for everything
            // else (the round shield).
            Color field = id == "TowerShield" ? new Color(0.22f, 0.24f, 0.30f) : id == "HeaterShield" ? new Color(0.62f, 0.12f, 0.10f) : new Color(0.75f, 0.62f, 0.30f);
            // The emblem is pale gold on the heater and near-black elsewhere; the next line
            // changes it for the tower.
            Color mark = id == "HeaterShield" ? new Color(0.92f, 0.82f, 0.4f) : new Color(0.12f, 0.12f, 0.14f);
            // On the tower the emblem is light grey.
            if (id == "TowerShield") mark = new Color(0.85f, 0.85f, 0.88f);
            // Walks every row.
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v run from −1 to 1 across the texture, with the emblem centre at 0,0.
                    float u = (x / 127f) * 2f - 1f, v = (y / 127f) * 2f - 1f;
                    // Wavy grain, brightness 0.84..1.0.
                    float wood = 0.92f + 0.08f * Mathf.Sin(u * 60f + Mathf.Sin(v * 9f) * 2f); // wavy wood grain
                    // Round shields get the wood grain; the others get faint horizontal banding
                    // between 0.92 and 1.0.
                    Color c = field * (id == "RoundShield" ? wood : 0.96f + 0.04f * Mathf.Sin(v * 40f)); // round shows grain, the others faint horizontal banding
                    // Emblem pixels replace the field completely.
                    if (Emblem(emblem, u, v)) c = mark;
                    // round shield: dark board seams
                    if (id == "RoundShield" && Mathf.Abs(Mathf.Repeat(u * 4f, 1f) - 0.5f) > 0.47f) c *= 0.7f;
                    // Alpha is forced to 1 after the seam darkening, which also scales alpha.
                    c.a = 1f;
                    // Stored at row y, column x.
                    px[y * 128 + x] = c;
                }
            // Apply(true) uploads the pixels and rebuilds the mipmaps.
            t.SetPixels(px); t.Apply(true); return t;
        }

        /// <summary>
        /// Distance from (u,v) to the segment (x0,y0)–(x1,y1); the projection is clamped to 0..1,
        /// so points beyond an end measure to that endpoint.
        /// </summary>
        private static float SegD(float u, float v, float x0, float y0, float x1, float y1)
        { float vx = x1 - x0, vy = y1 - y0; float tt = Mathf.Clamp01(((u - x0) * vx + (v - y0) * vy) / (vx * vx + vy * vy)); float dx = x0 + vx * tt - u, dy = y0 + vy * tt - v; return Mathf.Sqrt(dx * dx + dy * dy); }
        // parametric version: t (0..1 along the stroke at the nearest point) drives a tapered pen — thick at one end, thin at the other
        private static float SegDT(float u, float v, float x0, float y0, float x1, float y1, out float t)
        { float vx = x1 - x0, vy = y1 - y0; t = Mathf.Clamp01(((u - x0) * vx + (v - y0) * vy) / (vx * vx + vy * vy)); float dx = x0 + vx * t - u, dy = y0 + vy * t - v; return Mathf.Sqrt(dx * dx + dy * dy); }
        /// <summary>
        /// Strict test for a point inside a circle; points on the edge are outside.
        /// </summary>
        private static bool Circ(float u, float v, float x, float y, float r) { return (u-x)*(u-x)+(v-y)*(v-y) < r*r; }

        // emblem masks: u and v run -1..1 across the face with the centre at the origin; d is the distance from the centre
        private static bool Emblem(int e, float u, float v)
        {
            // d and ang are used only by the sun mask.
            float d = Mathf.Sqrt(u*u + v*v), ang = Mathf.Atan2(v, u);
            // e indexes Emblems, so it must be 0..6; ShieldTex clamps it before calling.
            switch (Emblems[e])
            {
                // The dragon is the union of its body parts.
                case "dragon": // body, neck and head with horn, spread wings and a curled tail
                {
                    // The body is an ellipse with semi-axes about 0.13 (u) and 0.28 (v), centred
                    // at v −0.05.
                    bool body = u*u/0.017f + (v+0.05f)*(v+0.05f)/0.08f < 1f;
                    // The neck is a stroke of half-width 0.055 running up and to the right from
                    // the body.
                    bool neck = SegD(u, v, 0.02f, 0.12f, 0.20f, 0.42f) < 0.055f;
                    // The head is a small ellipse at (0.29, 0.45); a thin stroke adds the horn.
                    bool head = ((u-0.29f)*(u-0.29f)/0.012f + (v-0.45f)*(v-0.45f)/0.0036f < 1f) || SegD(u, v, 0.20f, 0.50f, 0.14f, 0.62f) < 0.02f;
                    // g maps |u| from 0.08 to 0.63 onto 0..1, so both wings come from one formula
                    // mirrored through u=0.
                    float g = (Mathf.Abs(u) - 0.08f) / 0.55f;
                    // The wing lies between an upper edge 0.22+0.4g and a lower edge that rises
                    // with g^1.4; a three-lobed ripple fades toward the tip to form the scalloped
                    // trailing edge.
                    bool wings = g > 0f && g < 1f && v < 0.22f + 0.4f * g && v > -0.05f + 0.62f * Mathf.Pow(g, 1.4f) + 0.07f * Mathf.Abs(Mathf.Sin(g * Mathf.PI * 3f)) * (1f - g);
                    // Polar position around the tail curl's centre (0.12, −0.47).
                    float cd = Mathf.Sqrt((u-0.12f)*(u-0.12f) + (v+0.47f)*(v+0.47f)), ca = Mathf.Atan2(v + 0.47f, u - 0.12f);
                    // The tail is a short straight stroke plus a band 0.08 wide at radius 0.11,
                    // kept only for angles below 0 or above 2.6 rad, which leaves an open curl.
                    bool tail = SegD(u, v, 0f, -0.3f, 0.02f, -0.45f) < 0.04f || (Mathf.Abs(cd - 0.11f) < 0.03f && (ca < 0f || ca > 2.6f));
                    // Any part marks the pixel.
                    return body || neck || head || wings || tail;
                }
                // Wolf head in profile with the eye left unfilled.
                case "wolf": // head in profile: round skull, snout and lower jaw, an ear, a neck below; the eye is cut out
                {
                    // The skull is a circle of radius 0.22.
                    bool head = Circ(u, v, 0.08f, 0.08f, 0.22f);
                    // The upper jaw runs left from the skull and narrows from half-width 0.11 to
                    // 0.05 at the nose.
                    bool snout = SegDT(u, v, -0.08f, 0.04f, -0.50f, -0.06f, out float ts1) < Mathf.Lerp(0.11f, 0.05f, ts1); // upper jaw, wider at the skull
                    // The lower jaw runs just below it and narrows from 0.07 to 0.03.
                    bool jaw = SegDT(u, v, -0.05f, -0.06f, -0.40f, -0.14f, out float ts2) < Mathf.Lerp(0.07f, 0.03f, ts2); // lower jaw
                    // The ear rises up and to the right; its half-width goes from 0.085 at the
                    // base to 0.01 at the tip.
                    bool ear = SegDT(u, v, 0.15f, 0.22f, 0.24f, 0.55f, out float ts3) < Mathf.Lerp(0.085f, 0.01f, ts3); // ear flares at the base
                    // The neck runs down and to the right and widens from 0.17 to 0.22.
                    bool neck = SegDT(u, v, 0.15f, -0.05f, 0.38f, -0.55f, out float ts4) < Mathf.Lerp(0.17f, 0.22f, ts4); // neck widens downward
                    // The eye is a small circle inside the skull.
                    bool eye = Circ(u, v, -0.02f, 0.12f, 0.03f);
                    // The eye is removed only from the union, so pixels outside the head stay
                    // blank either way.
                    return head || snout || jaw || ear || neck ? !eye : false;
                }
                // A tree of six overlapping crown circles, a trunk and two roots.
                case "tree": // crown of overlapping circles + trunk widening at the foot + two roots
                {
                    // The union of the six circles forms the leafy crown above the trunk.
                    bool crown = Circ(u, v, 0f, 0.4f, 0.2f) || Circ(u, v, -0.24f, 0.24f, 0.18f) || Circ(u, v, 0.24f, 0.24f, 0.18f) || Circ(u, v, -0.12f, 0.08f, 0.15f) || Circ(u, v, 0.12f, 0.08f, 0.15f) || Circ(u, v, 0f, 0.2f, 0.18f);
                    // The trunk's half-width is 0.055 and widens by 0.4 per unit below v −0.35,
                    // reaching 0.155 at its foot (v −0.6). The roots are two thin strokes splaying
                    // from (0, −0.5).
                    return crown
                         || (Mathf.Abs(u) < 0.055f + Mathf.Max(0, -0.35f - v) * 0.4f && v < 0.1f && v > -0.6f)
                         || SegD(u, v, 0, -0.5f, -0.3f, -0.63f) < 0.03f || SegD(u, v, 0, -0.5f, 0.3f, -0.63f) < 0.03f;
                }
                // The sun is a disc plus rays.
                case "sun": // solid disc with a ring of rays
                    // A disc of radius 0.22. Rays lie in the ring from 0.28 to 0.55 wherever |sin
                    // 6θ| > 0.65; |sin 6θ| peaks 12 times around the circle, so there are 12 rays.
                    return d < 0.22f || ((d < 0.55f && d > 0.28f) && Mathf.Abs(Mathf.Sin(ang * 6)) > 0.65f);
                // A raven built from a tilted wing, body, beak, tail, legs and wing tips.
                case "raven": // tilted wing ellipse, body, tapered beak, fanned tail, legs and dark wing tips
                {
                    // Cosine and sine of −0.35 rad, used to rotate the wing ellipse.
                    float ca = Mathf.Cos(-0.35f), sa = Mathf.Sin(-0.35f);
                    // Rotates (u, v+0.05) into the wing's own frame, so the ellipse lies tilted
                    // and centred at v −0.05.
                    float wu = u*ca - (v+0.05f)*sa, wv = u*sa + (v+0.05f)*ca;
                    // The wing ellipse has semi-axes 0.3 and about 0.11.
                    bool wing = wu*wu/0.09f + wv*wv/0.012f < 1f;
                    // The body is a circle at the left end of the wing.
                    bool bodyM = Circ(u, v, -0.30f, 0.07f, 0.09f);
                    // The beak narrows from 0.035 at its base to 0.004 at the tip.
                    bool beak = SegDT(u, v, -0.36f, 0.07f, -0.52f, 0.03f, out float tb) < Mathf.Lerp(0.035f, 0.004f, tb);
                    // Four tail feather ends, all drawn from (−0.02, 0).
                    bool tail = false; Vector2[] tp = { new Vector2(0.08f, 0.60f), new Vector2(0.20f, 0.60f), new Vector2(0.31f, 0.54f), new Vector2(0.40f, 0.44f) };
                    // Each feather narrows from 0.06 at the root to 0.025 at its end; the strokes
                    // are combined with OR.
                    for (int k = 0; k < tp.Length; k++) { Vector2 a = tp[k]; tail |= SegDT(u, v, -0.02f, 0f, a.x, a.y, out float tt) < Mathf.Lerp(0.06f, 0.025f, tt); }
                    // Two leg ends, drawn from (−0.06, 0).
                    bool legs = false; Vector2[] lg = { new Vector2(-0.22f, 0.50f), new Vector2(-0.12f, 0.56f) };
                    // Leg strokes narrow from 0.05 to 0.02.
                    for (int k = 0; k < lg.Length; k++) { Vector2 a = lg[k]; legs |= SegDT(u, v, -0.06f, 0f, a.x, a.y, out float tt) < Mathf.Lerp(0.05f, 0.02f, tt); }
                    // Three strokes fan out from (0.22, −0.15) at the end of the wing.
                    bool wingtip = false; Vector2[] wt = { new Vector2(0.52f, -0.2f), new Vector2(0.52f, -0.3f), new Vector2(0.46f, -0.38f) }; // wing tip strokes, thickening toward the ends
                    // Unlike the other strokes, these widen toward their ends, from 0.03 to 0.045.
                    for (int k = 0; k < wt.Length; k++) { Vector2 a = wt[k]; wingtip |= SegDT(u, v, 0.22f, -0.15f, a.x, a.y, out float tt) < Mathf.Lerp(0.03f, 0.045f, tt); }
                    // Any part marks the pixel.
                    return wing || bodyM || beak || tail || legs || wingtip;
                }
                // A tower keep with battlements and a gate.
                case "tower": // keep with crenellations and a gate cut out at the bottom
                {
                    // The keep is 0.64 wide. The battlement band from v 0.25 to 0.38 is cut into
                    // 0.16-wide cells, and the first 55% of each cell is solid, giving four
                    // merlons. The gate is 0.20 wide and 0.30 tall at the foot.
                    bool keepBase = Mathf.Abs(u) < 0.32f && v < 0.25f && v > -0.55f, cren = v >= 0.25f && v < 0.38f && Mathf.Abs(u) < 0.32f && Mathf.Repeat((u+0.32f)/0.16f, 1f) < 0.55f, gate = Mathf.Abs(u) < 0.10f && v < -0.25f && v > -0.55f;
                    // The gate is subtracted from the keep and battlements.
                    return (keepBase || cren) && !gate;
                }
                // "plain" and any other name draw nothing.
                default: return false;
            }
        }

        /// <summary>A sleeve of rings around the axis a→bEnd. Where the body surface is known each ring follows it outward by pad (ignoring points nearer the avoid segment), otherwise it is an ellipse of rx by rz.</summary>
        public static void Shell(GearMesh m, GearBody b, Vector3 a, Vector3 bEnd, Vector3 side, float pad, float rx, float rz, GearMat mat, int rings = 6, int seg = 20, float arc0 = 0f, float arc1 = 2f * Mathf.PI, Func<float, float> padAlong = null, Vector3? avoidA = null, Vector3? avoidB = null, float maxR = 0.3f)
        {
            // Axis from a to bEnd; its direction also sets which way is along the sleeve for
            // padAlong.
            Vector3 ax = bEnd - a;
            // Sleeve length.
            float len = ax.magnitude;
            // A zero-length axis adds nothing to the mesh.
            if (len < 0.0001f) return;
            // Unit axis.
            ax /= len;
            // At least one ring per 0.025 of length, up to 14, but never fewer than the caller
            // asked for. Example: len 0.2 with rings=5 gives ceil(8)=8 rings.
            rings = Mathf.Max(rings, Mathf.Min(14, Mathf.CeilToInt(len / 0.025f)));
            // The caller's segment count is raised by 40%: 28→39, 20→28, 18→25, 16→22, 14→20.
            seg = Mathf.RoundToInt(seg * 1.4f);
            // e1 is side with its component along the axis removed, and e2 = ax×e1. The side
            // vector must not be parallel to the axis. Angle 0 points along e1 and π/2 along e2.
            Vector3 e1 = (side - Vector3.Dot(side, ax) * ax).normalized, e2 = Vector3.Cross(ax, e1);
            // Within 0.001 of 2π counts as a full sleeve.
            bool full = arc1 - arc0 >= 2f * Mathf.PI - 0.001f;
            // One column more than segments: the last column repeats the first angle, so u can run
            // 0..1.
            int cols = seg + 1;
            // Ring vertex positions, indexed by ring and column.
            var pts = new Vector3[rings + 1, cols];
            // Builds each ring along the axis.
            for (int ri = 0; ri <= rings; ri++)
            {
                // t is the ring's fraction along the axis, 0 at a and 1 at bEnd.
                float t = (float)ri / rings;
                // The ring's centre on the axis.
                Vector3 c = a + ax * (len * t);
                // The furthest body reach per angular sector; 0 means no sample fell in that
                // sector.
                float[] reach = new float[seg];
                // hit records whether any surface point reached this ring.
                bool hit = false;
                // Without a body surface every ring uses the ellipse fallback.
                if (b != null && b.HasSurf)
                {
                    // The sampling slab is ±(0.75 × ring spacing + 0.01) along the axis, so
                    // neighbouring rings' windows overlap.
                    float slab = len / rings * 0.75f + 0.01f;
                    // Scans every surface vertex for each ring.
                    foreach (Vector3 sv in b.Surf)
                    {
                        // Offset from the ring centre.
                        Vector3 off = sv - c;
                        // Position along the axis.
                        float along = Vector3.Dot(off, ax);
                        // Skips vertices outside the slab.
                        if (Mathf.Abs(along) > slab) continue;
                        // Component at right angles to the axis.
                        Vector3 radial = off - ax * along;
                        // Distance from the axis.
                        float dist = radial.magnitude;
                        // Vertices beyond maxR are ignored, which keeps other body parts from
                        // inflating the sleeve.
                        if (dist > maxR) continue;
                        // The avoid test runs only when both ends of the avoid segment are given.
                        if (avoidA.HasValue && avoidB.HasValue)
                        {
                            // Start and direction of the avoid segment.
                            Vector3 o = avoidA.Value, avDir = avoidB.Value - o;
                            // Length of the avoid segment.
                            float avLen = avDir.magnitude;
                            // The 1e-5 floor prevents dividing by zero when the avoid segment has
                            // zero length.
                            avDir /= Mathf.Max(1e-5f, avLen);
                            // Vertex position relative to the avoid segment's start.
                            Vector3 rel = sv - o;
                            // Closest point on the avoid segment, clamped to its ends.
                            float onAv = Mathf.Clamp(Vector3.Dot(rel, avDir), 0f, avLen);
                            // A vertex closer to the avoid segment than to this axis is left out,
                            // e.g. torso points when wrapping an arm.
                            if ((rel - avDir * onAv).magnitude < dist) continue; // belongs to the other limb
                        }
                        // Polar angle of the vertex in the e1/e2 frame.
                        float pa = Mathf.Atan2(Vector3.Dot(radial, e2), Vector3.Dot(radial, e1));
                        // Moves the angle into 0..2π.
                        if (pa < 0f) pa += 2f * Mathf.PI;
                        // Fractional sector index.
                        float fs = pa / (2f * Mathf.PI) * seg;
                        // Nearest sector, clamped into range.
                        int s0 = Mathf.Clamp((int)fs, 0, seg - 1);
                        // Spreads each sample over seven sectors (±3); with 39 sectors that is
                        // about ±0.56 rad.
                        for (int di = -3; di <= 3; di++)
                        {
                            // The double modulo wraps negative indices around the ring.
                            int si = ((s0 + di) % seg + seg) % seg;
                            // Angle between the sample and this sector's centre.
                            float dAng = (si + 0.5f - fs) / seg * Mathf.PI * 2f;
                            // Projects the sample onto the sector's direction, so neighbouring
                            // sectors receive a shorter reach.
                            float outward = dist * Mathf.Cos(dAng);
                            // Each sector keeps only its largest reach.
                            if (outward > reach[si]) { reach[si] = outward; hit = true; }
                        }
                    }
                }
                // Smoothing runs only for rings that found the surface.
                if (hit)
                {
                    // spread known reaches into empty sectors, then soften
                    for (int pass = 0; pass < seg; pass++)
                    {
                        // grew records whether any empty sector was filled in this pass.
                        bool grew = false;
                        // Walks every sector.
                        for (int si = 0; si < seg; si++)
                        {
                            // Only empty sectors are filled.
                            if (reach[si] <= 0f)
                            {
                                // Neighbours wrap around the ring.
                                float prev = reach[(si + seg - 1) % seg], next = reach[(si + 1) % seg];
                                // An empty sector takes the larger neighbour. The update is in
                                // place, so a gap can fill several sectors in one pass in the
                                // direction of increasing index.
                                if (prev > 0f || next > 0f) { reach[si] = Mathf.Max(prev, next); grew = true; }
                            }
                        }
                        // Stops once a pass fills nothing; the outer loop also caps the passes at
                        // seg.
                        if (!grew) break;
                    }
                    // A smoothed copy of the sector reaches.
                    var smooth = new float[seg];
                    // Computes the smoothed value for each sector.
                    for (int si = 0; si < seg; si++)
                        smooth[si] = Mathf.Max(reach[si], (reach[(si + seg - 1) % seg] + 2f * reach[si] + reach[(si + 1) % seg]) * 0.25f);
                    // The smoothed values replace the raw reaches for this ring.
                    reach = smooth;
                }
                // padAlong, if given, scales the padding by position along the sleeve.
                float ringPad = pad * (padAlong != null ? padAlong(t) : 1f);
                // Places each column's vertex on the ring.
                for (int ci = 0; ci < cols; ci++)
                {
                    // Full sleeves space columns evenly over 0..2π; partial sleeves lerp from arc0
                    // to arc1, and the angle may be negative or above 2π.
                    float ca = full ? 2f * Mathf.PI * ci / seg : Mathf.Lerp(arc0, arc1, (float)ci / seg);
                    // Radius of this vertex before padding.
                    float r;
                    // Surface-fitted rings sample their sector reaches; others use the ellipse
                    // fallback.
                    if (hit)
                    {
                        // Converts the column angle to a fractional sector.
                        float fs = ca / (2f * Mathf.PI) * seg;
                        // Floor then modulo handles angles beyond 2π.
                        int s0 = (int)Mathf.Floor(fs) % seg;
                        // C# modulo keeps the sign, so negative angles are brought back into range
                        // here.
                        if (s0 < 0) s0 += seg;
                        // The next sector, wrapping at the end.
                        int s1 = (s0 + 1) % seg;
                        // Blends linearly between the two sectors.
                        r = Mathf.Lerp(reach[s0], reach[s1], fs - Mathf.Floor(fs));
                    }
                    else
                    {
                        // Fallback ellipse point at the angle.
                        float px = Mathf.Cos(ca) * rx, pz = Mathf.Sin(ca) * rz;
                        // The radius is the length of the point (cos·rx, sin·rz), not a true
                        // ellipse intersection. For example rx 0.17, rz 0.12 at π/4 gives
                        // √(0.0145+0.0072)≈0.147.
                        r = Mathf.Sqrt(px * px + pz * pz);
                    }
                    // The padding is added outward from the axis.
                    pts[ri, ci] = c + (e1 * Mathf.Cos(ca) + e2 * Mathf.Sin(ca)) * (r + ringPad);
                }
            }
            // Each call opens its own submesh with mat, even when several shells share one
            // GearMesh.
            int sub = m.Sub(mat);
            // Mesh vertex indices by ring and column.
            var idx = new int[rings + 1, cols];
            // Adds each ring's vertices to the mesh.
            for (int ri = 0; ri <= rings; ri++)
                for (int ci = 0; ci < cols; ci++)
                {
                    // Central difference around the ring; at the ends it falls back to a one-sided
                    // step.
                    Vector3 du = pts[ri, Math.Min(cols - 1, ci + 1)] - pts[ri, Math.Max(0, ci - 1)];
                    // Central difference along the axis, clamped at the first and last rings.
                    Vector3 dv = pts[Math.Min(rings, ri + 1), ci] - pts[Math.Max(0, ri - 1), ci];
                    // The cross product gives the surface normal up to its sign.
                    Vector3 n = Vector3.Cross(du, dv).normalized;
                    // The normal is flipped if it points toward the ring's centre, so every normal
                    // faces outward.
                    if (Vector3.Dot(n, pts[ri, ci] - (a + ax * (len * ri / rings))) < 0f) n = -n; // face away from the axis
                    // u runs over the columns and v over the rings, each 0..1.
                    idx[ri, ci] = m.Vert(pts[ri, ci], n, new Vector2((float)ci / seg, (float)ri / rings));
                }
            // One quad per cell between neighbouring rings and columns.
            for (int ri = 0; ri < rings; ri++)
                for (int ci = 0; ci < seg; ci++)
                    m.Quad(sub, idx[ri, ci], idx[ri, ci + 1], idx[ri + 1, ci + 1], idx[ri + 1, ci]);
        }

        /// <summary>Re-centres a mesh on the bone and adds it to the design under the given tune.</summary>
        private static void Put(GearDesign d, GearBody b, string bone, string tune, GearMesh g)
        {
            // Null or empty meshes add no entry to the design.
            if (g == null || g.Empty) return;
            // World position of the bone.
            Vector3 at = b.P(bone);
            // A fresh mesh to hold the bone-relative copy.
            var local = new GearMesh();
            // The translation is active while copying, so the vertices are stored relative to the
            // bone.
            local.Push(Matrix4x4.Translate(-at));
            // Copies the piece into the local mesh under the pushed translation.
            FefGearModels.Copy(g, local);
            // Pop must follow the copy to leave the transform stack balanced.
            local.Pop();
            // The entry transform applies the tune in bone-local space, then moves the piece back
            // to the bone.
            d.Add(bone, tune, Matrix4x4.Translate(at) * FefGearTune.Get(tune), local);
        }

        /// <summary>Furthest body-surface reach from c in direction dir, within a slab of ±half along ax; NaN when nothing is found.</summary>
        public static float Support(GearBody b, Vector3 c, Vector3 ax, Vector3 dir, float half, float maxR)
        {
            // NaN means nothing was found; callers test it with float.IsNaN.
            float best = float.NaN;
            if (b == null || !b.HasSurf) return best;
            // Checks every surface vertex.
            foreach (Vector3 sv in b.Surf)
            {
                // Offset from the query centre.
                Vector3 off = sv - c;
                // Position along the query axis.
                float along = Vector3.Dot(off, ax);
                // Keeps only vertices inside the ±half slab along the axis.
                if (Mathf.Abs(along) > half) continue;
                // Component at right angles to the axis.
                Vector3 radial = off - ax * along;
                // Distance from the axis.
                float dist = radial.magnitude;
                // Drops vertices beyond maxR, and those on the axis, which would divide by zero
                // below.
                if (dist > maxR || dist < 1e-5f) continue;
                // Cosine between the vertex direction and dir.
                float cos = Vector3.Dot(radial, dir) / dist;
                // Keeps vertices within about 38° of dir (cos 0.79).
                if (cos < 0.79f) continue;
                // Reach is the vertex's projection onto dir.
                float reach = dist * cos;
                // Keeps the largest reach; the NaN check takes the first one.
                if (float.IsNaN(best) || reach > best) best = reach;
            }
            // The largest reach found, or NaN.
            return best;
        }

        /// <summary>
        /// Material per armour set: leather and mail get their own textured materials, Breastplate
        /// and HalfPlate share the static Steel instance, and Plate and any unknown name get a
        /// brighter plate.
        /// </summary>
        private static GearMat SetMat(string set)
        {
            switch (set)
            {
                case "StuddedLeather": return new GearMat(new Color(0.36f, 0.22f, 0.13f), 0f, 0.30f, 0f, "leatherstitch");
                case "ChainShirt": return new GearMat(new Color(0.60f, 0.62f, 0.66f), 0.8f, 0.55f, 0f, "mail");
                case "Breastplate": return Steel;
                case "HalfPlate": return Steel;
                default: return new GearMat(new Color(0.70f, 0.72f, 0.76f), 0.72f, 0.55f, 0f, "plate");
            }
        }

        /// <summary>Chest armour: layered torso shells on the spine bones, shoulder caps and sleeves, and per-set extras (keel rib, studs, bracers, pauldrons, gorget), then the torso detail.</summary>
        public static void Chest(GearDesign d, GearBody b, string id)
        {
            // Removes every "Chest" from the id, so "HalfPlateChest" becomes "HalfPlate".
            string set = id.Replace("Chest", "");
            // k is the body's scale; every size and offset below is multiplied by it.
            float k = b.K;
            // Base material for this set.
            GearMat mat = SetMat(set);
            // Spine bone positions used to place the torso shells.
            Vector3 hips = b.P("Hips"), sp = b.P("Spine"), sp1 = b.P("Spine1"), sp2 = b.P("Spine2"), neck = b.P("Neck");
            // The chest top is 85% of the way from Spine2 to Neck.
            Vector3 top = Vector3.Lerp(sp2, neck, 0.85f);
            // Breastplate, HalfPlate and Plate count as hard armour.
            bool hard = set == "Breastplate" || set == "HalfPlate" || set == "Plate";
            // Hard sets stand 0.028k off the body, mail 0.012k and leather 0.015k.
            float pad = hard ? 0.028f * k : set == "ChainShirt" ? 0.012f * k : 0.015f * k; // hard plate stands off further; mail and leather sit close

            // Local helper that wraps one spine segment in a shell and files it under the "chest"
            // tune on the given bone.
            void Torso(string bone, Vector3 start, Vector3 end, GearMat mt, float pd)
            {
                // A new mesh for each torso shell.
                var g = new GearMesh();
                // Requests 5 rings and 28 sectors, which Shell raises to at least 39 sectors; the
                // ellipse 0.17k by 0.12k is used only without a body surface.
                Shell(g, b, start, end, Vector3.right, pd, 0.17f * k, 0.12f * k, mt, 5, 28, 0f, 2f * Mathf.PI, maxR: 0.22f * k);
                // The shell is filed on the given bone under the "chest" tune.
                Put(d, b, bone, "chest", g);
            }

            // Lower hem below the hips: 0.20k for mail, 0.07k for hard sets and 0.12k for leather.
            Vector3 rim = hips - Vector3.up * (set == "ChainShirt" ? 0.20f : hard ? 0.07f : 0.12f) * k; // lower hem
            // Hard sets get a quilted hip layer and steel above it; the others use one material
            // throughout.
            if (hard)
            {
                // quilted under-layer at the hips, steel shells above it
                Torso("Hips", rim, Vector3.Lerp(sp, sp1, 0.4f), Under, 0.012f * k);
                // Each shell starts below where the previous one ends, so the torso has no gaps.
                Torso("Spine", Vector3.Lerp(hips, sp, 0.3f), Vector3.Lerp(sp, sp1, 0.7f), mat, pad);
                // The pad rises 6% per layer, so each upper shell stays outside the one below
                // where they overlap.
                Torso("Spine1", Vector3.Lerp(sp, sp1, 0.3f), Vector3.Lerp(sp1, sp2, 0.75f), mat, pad * 1.06f);
                // The top layer reaches the chest top with the largest pad (1.12×).
                Torso("Spine2", Vector3.Lerp(sp, sp1, 0.6f), top, mat, pad * 1.12f);
                // ... plus a raised keel rib running up the centre of the breastplate
                var keel = new GearMesh();
                // Keel centre line points.
                var kp = new List<Vector3>();
                // 11 points from midway Spine–Spine1 to 60% of the way Spine2–Neck.
                for (int i = 0; i <= 10; i++)
                {
                    // Point on the keel line.
                    Vector3 p = Vector3.Lerp(Vector3.Lerp(sp, sp1, 0.5f), Vector3.Lerp(sp2, neck, 0.6f), i / 10f);
                    // Default reach, used when the body has no surface or Reach finds nothing.
                    float rr = 0.15f * k;
                    // Uses the body's forward reach at this height when it is available.
                    if (b.HasSurf) { float hit = b.Reach(Matrix4x4.TRS(p, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.02f * k, 0.98f, float.MaxValue); if (!float.IsNaN(hit)) rr = hit; }
                    // The keel sits 0.006k outside the steel shells' pad.
                    kp.Add(p + Vector3.forward * (rr + pad + 0.006f * k));
                }
                // A thin rib of radius 0.007k.
                keel.Path(kp, _ => 0.007f * k, mat, 6, true, 0.5f);
                // The keel is filed on Spine2.
                Put(d, b, "Spine2", "chest", keel);
            }
            else
            {
                // Soft sets use the same four spans as the hard branch.
                Torso("Hips", rim, Vector3.Lerp(sp, sp1, 0.4f), mat, pad);
                // Pads grow 10%, 18% and 30% over the base, larger steps than the hard sets use.
                Torso("Spine", Vector3.Lerp(hips, sp, 0.3f), Vector3.Lerp(sp, sp1, 0.7f), mat, pad * 1.1f);
                // Third layer, at 1.18× the pad.
                Torso("Spine1", Vector3.Lerp(sp, sp1, 0.3f), Vector3.Lerp(sp1, sp2, 0.75f), mat, pad * 1.18f);
                // Top layer, at 1.3× the pad.
                Torso("Spine2", Vector3.Lerp(sp, sp1, 0.6f), top, mat, pad * 1.3f);
            }

            // shoulder caps and upper-arm sleeves over the arm bones, shaped by the body surface
            for (int s = -1; s <= 1; s += 2)
            {
                // s=−1 is the left side and s=+1 the right.
                string side = s < 0 ? "Left" : "Right";
                // Arm bone positions on this side.
                Vector3 sh = b.P(side + "Shoulder"), ar = b.P(side + "Arm"), ah = b.P(side + "ForeArm"), hd = b.P(side + "Hand");
                // A new mesh for the shoulder cap.
                var shell = new GearMesh();
                // The cap spans from 20% along Shoulder→Arm to 20% along Arm→ForeArm. It ignores
                // surface points nearer the Hips–Neck line, so the torso does not swell it.
                // Breastplate uses quilt here so only its torso is steel.
                Shell(shell, b, Vector3.Lerp(sh, ar, 0.2f), Vector3.Lerp(ar, ah, 0.2f), Vector3.forward, pad, 0.07f * k, 0.07f * k, hard && set == "Breastplate" ? Under : mat, 4, 18, 0f, 2f * Mathf.PI, avoidA: hips, avoidB: neck, maxR: 0.14f * k);
                // Filed on the shoulder bone.
                Put(d, b, side + "Shoulder", "chest", shell);

                // A new mesh for the upper-arm sleeve.
                var arm = new GearMesh();
                // The same quilt rule as the shoulder cap.
                GearMat am = hard && set == "Breastplate" ? Under : mat;
                // The sleeve starts just above the Arm joint (lerp −0.05) and ends halfway down
                // for leather or at 90% for the others; it ignores points nearer the Spine2–Hips
                // line.
                Shell(arm, b, Vector3.Lerp(ar, ah, -0.05f), Vector3.Lerp(ar, ah, set == "StuddedLeather" ? 0.5f : 0.9f), Vector3.forward, hard ? 0.02f * k : 0.012f * k, 0.055f * k, 0.055f * k, am, 3, 16, 0f, 2f * Mathf.PI, avoidA: sp2, avoidB: hips, maxR: 0.12f * k);
                // Filed on the upper-arm bone.
                Put(d, b, side + "Arm", "chest", arm);

                // Only half and full plate get vambraces and pauldrons.
                if (set == "HalfPlate" || set == "Plate")
                {
                    // vambraces over the forearms
                    var brace = new GearMesh();
                    // The vambrace covers 5%..92% of the forearm toward the hand.
                    Shell(brace, b, Vector3.Lerp(ah, hd, 0.05f), Vector3.Lerp(ah, hd, 0.92f), Vector3.forward, 0.018f * k, 0.045f * k, 0.045f * k, mat, 3, 16, 0f, 2f * Mathf.PI, maxR: 0.1f * k);
                    // Filed on the forearm bone.
                    Put(d, b, side + "ForeArm", "chest", brace);

                    // A new mesh for the pauldron.
                    var pauldron = new GearMesh();
                    // The pauldron centre is 0.04k above the Arm joint. ChestDetail recomputes the
                    // same centre and radius for its rivet ring, so both must change together.
                    Vector3 po = ar + Vector3.up * 0.04f * k;
                    // Pauldron radius: 0.12k for Plate, 0.10k for HalfPlate.
                    float pr = (set == "Plate" ? 0.12f : 0.1f) * k;
                    // A dome over the shoulder, 5% wider than deep and 75% as tall.
                    pauldron.Ellipsoid(po, Vector3.right * pr * 1.05f, Vector3.up * pr * 0.75f, Vector3.forward * pr, mat, 18, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                    // Two ridges stepping 0.025k down and 3% wider each.
                    for (int i = 1; i <= 2; i++)
                        pauldron.Torus(po - Vector3.up * 0.025f * i * k, Vector3.right * pr * (1.02f + 0.03f * i), Vector3.forward * pr * (1f + 0.03f * i), 0.008f * k, mat, 24, 5, 0f, 2f * Mathf.PI, 2.5f);
                    // Filed on the upper-arm bone.
                    Put(d, b, side + "Arm", "chest", pauldron);
                }
            }

            // Studs only on studded leather.
            if (set == "StuddedLeather")
            {
                // a grid of brass studs laid over the front, proud of the surface under them
                var studs = new GearMesh();
                // 5 rows × 7 columns, 35 studs in all.
                for (int row = 0; row < 5; row++)
                    for (int col = -3; col <= 3; col++)
                    {
                        // Rows run from 10% to 82% of Spine→top, and columns are 0.045k apart,
                        // spanning ±0.135k.
                        Vector3 p = Vector3.Lerp(sp, top, 0.1f + row * 0.18f) + new Vector3(col * 0.045f * k, 0, 0);
                        // Default reach, used when the body gives no surface hit.
                        float rr = 0.13f * k;
                        // Uses the body's forward reach at this point when one is found.
                        if (b.HasSurf) { float h = b.Reach(Matrix4x4.TRS(p, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.02f * k, 0.98f, float.MaxValue); if (!float.IsNaN(h)) rr = h; }
                        // Studs sit 0.006k outside the padded surface.
                        studs.Ball(p + Vector3.forward * (rr + pad + 0.006f * k), 0.0065f * k, Brass, 6);
                    }
                // Filed on Spine2.
                Put(d, b, "Spine2", "chest", studs);
            }
            // Gorget and its trim band only on half and full plate.
            if (set == "Plate" || set == "HalfPlate")
            {
                // A new mesh for the gorget.
                var gorget = new GearMesh();
                // The gorget runs from 45% of Spine2→Neck to 40% of Neck→Head.
                Shell(gorget, b, Vector3.Lerp(sp2, neck, 0.45f), Vector3.Lerp(neck, b.P("Head"), 0.4f), Vector3.right, 0.02f * k, 0.07f * k, 0.065f * k, mat, 3, 20, 0f, 2f * Mathf.PI, maxR: 0.13f * k);
                // Filed on the Neck bone.
                Put(d, b, "Neck", "chest", gorget);
                // A new mesh for the gorget's trim band.
                var td = new GearMesh(); // trim band round the top of the gorget
                // Up direction from the neck toward the head.
                Vector3 up = (b.P("Head") - neck).normalized;
                // The band sits at 36% Neck→Head, inside the gorget's span; it is brass on Plate.
                Trim(td, b, Vector3.Lerp(neck, b.P("Head"), 0.36f), up, Vector3.right, 0.012f * k, 0.026f * k, set == "Plate" ? Brass : mat, k, 0.13f * k);
                // Filed on the Neck bone.
                Put(d, b, "Neck", "chest", td);
            }

            // Passes the chest top and pad so the detail pieces sit just outside these shells.
            ChestDetail(d, b, set, mat, pad, hard, top);
        }

        /// <summary>
        /// A one-ring band of the given width. Shell raises its ring count with length; e.g. width
        /// 0.04 with k=1 gives two rings.
        /// </summary>
        private static void Trim(GearMesh g, GearBody b, Vector3 at, Vector3 ax, Vector3 side, float width, float pad, GearMat mat, float k, float maxR, float arc0 = 0f, float arc1 = 2f*Mathf.PI, Vector3? avA = null, Vector3? avB = null)
        {
            Shell(g, b, at - ax * width * 0.5f, at + ax * width * 0.5f, side, pad, 0.15f * k, 0.11f * k, mat, 1, 28, arc0, arc1, avoidA: avA, avoidB: avB, maxR: maxR);
        }

        /// <summary>
        /// Point on the body at angle ang around ax, padded outward, with the direction returned in
        /// dir. For ax roughly up and side right, π/2 points to −z and 3π/2 to +z (the front);
        /// Support's search slab is fixed at ±0.03.
        /// </summary>
        private static Vector3 OnBody(GearBody b, Vector3 at, Vector3 ax, Vector3 side, float ang, float pad, float fallback, float maxR, out Vector3 dir)
        {
            // rr is side with its axis component removed, and th = ax × rr completes the frame.
            Vector3 rr = (side - Vector3.Dot(side, ax) * ax).normalized, th = Vector3.Cross(ax, rr);
            // Direction at angle ang in the rr/th frame.
            dir = rr * Mathf.Cos(ang) + th * Mathf.Sin(ang);
            // Body reach in that direction.
            float h = Support(b, at, ax, dir, 0.03f, maxR);
            // The fallback is used when there is no surface or no vertex lies within about 38° of
            // dir.
            if (float.IsNaN(h)) h = fallback;
            // The point lies pad beyond the reach along dir.
            return at + dir * (h + pad);
        }

        /// <summary>
        /// Places count cabochons evenly at the centres of equal slices of arc0..arc1, so the arc
        /// ends are never used; with count 1 and arc0 equal to arc1 it places one rivet at that
        /// angle.
        /// </summary>
        private static void Rivets(GearMesh g, GearBody b, Vector3 at, Vector3 ax, Vector3 side, float pad, GearMat mat, int count, float size, float arc0, float arc1, float fallback, float maxR)
        {
            // One cabochon per slice.
            for (int i = 0; i < count; i++)
            {
                // Angle at the centre of slice i.
                float ang = Mathf.Lerp(arc0, arc1, (i + 0.5f) / count);
                // Rivet position on the body, with its outward normal.
                Vector3 p = OnBody(b, at, ax, side, ang, pad, fallback, maxR, out Vector3 n);
                // Each rivet is 0.7× as tall as it is wide.
                g.Cabochon(p, n, size, size, size * 0.7f, mat, 6);
            }
        }

        /// <summary>
        /// Dark stitched leather for seams, patches and straps on leather pieces.
        /// </summary>
        private static readonly GearMat DarkLeather = new GearMat(new Color(0.16f, 0.10f, 0.07f), 0f, 0.30f, 0f, "leatherstitch");
        /// <summary>
        /// The quilt tag matches the texture QuiltTex builds, used under hard plate.
        /// </summary>
        private static readonly GearMat Under = new GearMat(new Color(0.55f, 0.47f, 0.36f), 0f, 0.1f, 0f, "quilt");
        /// <summary>
        /// Strap leather shared by belts and buckle straps.
        /// </summary>
        private static readonly GearMat Strap = new GearMat(new Color(0.2f, 0.12f, 0.08f), 0f, 0.3f, 0f, "leatherstitch");

        /// <summary>
        /// A brass rectangular frame of four boxes around p, in the plane across dir, with an iron
        /// prong along its centre.
        /// </summary>
        private static void Buckle(GearMesh g, Vector3 p, Vector3 dir, Vector3 along, float k)
        {
            // side is at right angles to the surface normal and the strap direction.
            Vector3 side = Vector3.Cross(dir, along).normalized, a = along.normalized;
            // Frame half-length, half-width and bar thickness, all scaled by k.
            float l = 0.022f * k, w = 0.018f * k, th = 0.0035f * k;
            // Frame bar on one side.
            g.Box(p + side * w, a * l, side * th, dir * th, Brass); // frame side
            // The opposite side bar.
            g.Box(p - side * w, a * l, side * th, dir * th, Brass); // frame side
            // Cross bar at the front end of the frame.
            g.Box(p + a * l, a * th, side * w, dir * th, Brass); // front bar
            // Cross bar at the back end.
            g.Box(p - a * l, a * th, side * w, dir * th, Brass); // back bar
            // The prong is lifted 0.002k off the frame so it shows above the bars.
            g.Box(p + dir * 0.002f * k, a * l * 0.15f, side * th * 0.6f, dir * th, Iron); // prong
        }

        /// <summary>Torso decor per set: a buckled belt on every chest; stitched straps, a seam and brass rivets on studded leather; hip and bust straps on mail; and on the plate sets a riveted collar, lames at the hips, buckled shoulder straps, couters and vambrace straps (full plate adds brass trim and side bosses).</summary>
        private static void ChestDetail(GearDesign d, GearBody b, string set, GearMat mat, float pad, bool plate, Vector3 top)
        {
            // Same body scale as Chest.
            float k = b.K;
            // Spine bone positions used to place the decor.
            Vector3 hips = b.P("Hips"), sp = b.P("Spine"), sp1 = b.P("Spine1"), sp2 = b.P("Spine2"), neck = b.P("Neck");
            // The belt and collar axis runs from the hips to the neck, with side fixed to +x, so
            // angle 3π/2 points to the front.
            Vector3 ax = (neck - hips).normalized, side = Vector3.right;
            // Search radius for body reach in every torso detail.
            float bt = 0.22f * k;

            // every chest carries a belt round the hips, buckled at the front with two iron dots beside the buckle
            float pad2 = (plate ? pad * 1.12f : pad * 1.3f) + 0.004f * k;
            // A new mesh for the belt and its buckle.
            var waist = new GearMesh();
            // The belt sits halfway from Hips to Spine.
            Vector3 band = Vector3.Lerp(hips, sp, 0.5f);
            // The belt sits 0.005k beyond pad2, the outermost torso shell's pad plus 0.004k (1.12×
            // pad for hard sets, 1.3× otherwise).
            Trim(waist, b, band, ax, side, 0.04f * k, pad2 + 0.005f * k, Strap, k, bt);
            // The buckle is at 3π/2, the front; 0.15k is used when the body gives no reach.
            Vector3 bk = OnBody(b, band, ax, side, 3f*Mathf.PI/2f, pad2 + 0.009f * k, 0.15f * k, bt, out Vector3 bn);
            // Buckle oriented along the belt.
            Buckle(waist, bk, bn, side, k);
            // Two iron dots beside the buckle.
            for (int i=0;i<2;i++)
            {
                // The dots sit at 0.35 and 0.60 rad to one side of the buckle.
                Vector3 rv = OnBody(b, band, ax, side, 3f * Mathf.PI / 2f - 0.35f - 0.25f * i, pad2 + 0.008f * k, 0.15f * k, bt, out Vector3 n3);
                // Flat iron squares on the belt.
                waist.Box(rv, side * 0.006f * k, ax * 0.006f * k, n3 * 0.002f * k, Iron);
            }
            // Filed on Hips.
            Put(d, b, "Hips", "chest", waist);

            // Detail filed on Hips.
            var low = new GearMesh();
            // Detail filed on Spine2.
            var high = new GearMesh();
            // Each set gets its own strap layout; the final else covers every set other than
            // leather and mail.
            if (set == "StuddedLeather")
            {
                // a strap below the hips and one across the top of the chest
                Trim(low, b, hips - ax * 0.10f * k, ax, side, 0.025f * k, pad + 0.004f * k, DarkLeather, k, bt);
                // The top strap sits just under the chest top, outside the 1.3× soft pad.
                Trim(high, b, top - ax * 0.012f * k, ax, side, 0.024f * k, pad * 1.3f + 0.004f * k, DarkLeather, k, bt);
                // zig-zag stitch seam up the front
                var stitch = new List<Vector3>();
                // Nine stitch points.
                for (int w = 0; w <= 8; w++)
                {
                    // From 60% Spine1→Spine2 up to the chest top.
                    Vector3 at = Vector3.Lerp(Vector3.Lerp(sp1, sp2, 0.6f), top, w / 8f);
                    // The angle alternates ±0.09 rad about the front, which makes the zig-zag.
                    stitch.Add(OnBody(b, at, ax, side, 3f * Mathf.PI / 2f + ((w & 1) == 0 ? 0.09f : -0.09f), pad * 1.3f + 0.006f * k, 0.13f * k, bt, out _));
                }
                // Thin seam path.
                high.Path(stitch, _ => 0.0022f * k, DarkLeather, 4, true, 1f);
                // rows of brass rivets over the back
                for (int y = 0; y < 4; y++)
                    Rivets(high, b, Vector3.Lerp(sp, top, 0.2f + y * 0.2f), ax, side, pad * 1.3f + 0.005f * k, Brass, 7, 0.0055f * k, Mathf.PI * 0.25f, Mathf.PI * 0.75f, 0.12f * k, bt);
            }
            else if (set == "ChainShirt")
            {
                // The mail's low strap sits 0.19k below the hips, near its 0.20k hem.
                Trim(low, b, hips - ax * 0.19f * k, ax, side, 0.022f * k, pad + 0.006f * k, Strap, k, bt);
                // Top strap under the chest top.
                Trim(high, b, top - ax * 0.01f * k, ax, side, 0.022f * k, pad * 1.3f + 0.005f * k, Strap, k, bt);
            }
            else
            {
                // collar trim with a row of rivets on the front and back
                Vector3 collar = top - ax * 0.012f * k;
                // The collar band is 0.016k wide and sits 0.004k outside pad2.
                Trim(high, b, collar, ax, side, 0.016f * k, pad2 + 0.004f * k, mat, k, bt);
                // Nine rivets over 0.18π..0.82π, the back.
                Rivets(high, b, collar - ax * 0.025f * k, ax, side, pad2 + 0.003f * k, Brass, 9, 0.006f * k, Mathf.PI * 0.18f, Mathf.PI * 0.82f, 0.14f * k, bt);
                // Nine rivets over 1.18π..1.82π, the front.
                Rivets(high, b, collar - ax * 0.025f * k, ax, side, pad2 + 0.003f * k, Brass, 9, 0.006f * k, Mathf.PI * 1.18f, Mathf.PI * 1.82f, 0.14f * k, bt);
                // Full plate adds a thin brass line just below the collar.
                if (set == "Plate")
                    Trim(high, b, collar - ax * 0.012f * k, ax, side, 0.006f * k, pad2 + 0.007f * k, Brass, k, bt);
                // lower edge of the cuirass and the overlapping lames below it (one, two or three by set)
                Trim(low, b, Vector3.Lerp(hips, sp, 0.36f), ax, side, 0.016f * k, pad2 + 0.003f * k, mat, k, bt);
                // One lame for Breastplate, two for HalfPlate, three for Plate and any other set
                // reaching this branch.
                int lames = set == "Breastplate" ? 1 : set == "HalfPlate" ? 2 : 3;
                // One trim band and two rivets per lame.
                for (int i = 0; i < lames; i++)
                {
                    // Each lame is 0.045k lower than the one before.
                    Vector3 at = Vector3.Lerp(hips, sp, 0.28f) - ax * (0.045f * i) * k;
                    // The pad grows 0.004k per lame, so lower lames sit outside upper ones; each
                    // lame covers only the front arc 1.05π..1.95π.
                    Trim(low, b, at, ax, side, 0.05f * k, pad2 + (0.006f + 0.004f * i) * k, mat, k, bt, Mathf.PI * 1.05f, Mathf.PI * 1.95f);
                    // Two rivets per lame, 0.003k outside its surface.
                    Rivets(low, b, at, ax, side, pad2 + (0.009f + 0.004f * i) * k, Brass, 2, 0.006f * k, Mathf.PI * 1.1f, Mathf.PI * 1.9f, 0.15f * k, bt);
                }
                // a buckled strap on each side of the cuirass
                for (int i = 0; i < 2; i++)
                {
                    // Angle 0 is the +x side and π the −x side.
                    float ang = i == 0 ? 0f : Mathf.PI;
                    // Straps at midway Spine1→Spine2.
                    Vector3 at = Vector3.Lerp(sp1, sp2, 0.5f);
                    // Strap point on the body at that side.
                    Vector3 p = OnBody(b, at, ax, side, ang, pad2 + 0.004f * k, 0.15f * k, bt, out Vector3 n);
                    // The strap runs round the body (ax × n) and is 0.012k tall along the spine.
                    high.Box(p, Vector3.Cross(ax, n) * 0.035f * k, ax * 0.012f * k, n * 0.003f * k, Strap);
                    // The buckle sits on the strap at 0.8 scale.
                    Buckle(high, p + n * 0.003f * k, n, Vector3.Cross(ax, n), k * 0.8f);
                }
                // Shoulder bosses only on full plate.
                if (set == "Plate")
                {
                    // a brass-rimmed boss on the front below each shoulder
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // Arm bone on this side.
                        Vector3 armP = b.P(s < 0 ? "LeftArm" : "RightArm");
                        // 62% of the way from Spine2 toward the arm, 0.06k lower.
                        Vector3 at = Vector3.Lerp(sp2, armP, 0.62f) - ax * 0.06f * k;
                        // On the front; maxR is wider here (0.3k) than the 0.22k used elsewhere.
                        Vector3 p = OnBody(b, at, ax, side, 3f * Mathf.PI / 2f, pad2 + 0.01f * k, 0.12f * k, 0.3f * k, out Vector3 n);
                        // Low dome, 0.045k across.
                        high.Ellipsoid(p, side * 0.045f * k, ax * 0.045f * k, n * 0.012f * k, mat, 16, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                        // Brass rim round the boss.
                        high.Torus(p, side * 0.045f * k, ax * 0.045f * k, 0.004f * k, Brass, 24, 5, 0f, 2f * Mathf.PI, 1f);
                        // A brass stud on the boss top.
                        high.Cabochon(p + n * 0.012f * k, n, 0.008f * k, 0.008f * k, 0.006f * k, Brass, 8);
                    }
                }
            }
            // Filed on Hips; Put skips it if nothing was added.
            Put(d, b, "Hips", "chest", low);
            // Filed on Spine2.
            Put(d, b, "Spine2", "chest", high);

            // Half and full plate add arm detail and return, so they never reach the upper-arm
            // straps below.
            if (set == "HalfPlate" || set == "Plate")
            {
                // Once per side.
                for (int s = -1; s <= 1; s += 2)
                {
                    // Bone-name prefix for this side.
                    string sw = s < 0 ? "Left" : "Right";
                    // Arm bone positions on this side.
                    Vector3 ar = b.P(sw + "Arm"), ah = b.P(sw + "ForeArm"), hd = b.P(sw + "Hand");
                    // couter: a cap behind the elbow with a side wing and a brass rivet
                    var couter = new GearMesh();
                    // Axis from elbow toward wrist.
                    Vector3 upper = (ah - ar).normalized;
                    // The cap sits at angle π from forward around the forearm, behind the elbow,
                    // with 0.045k as the fallback reach.
                    Vector3 cp = OnBody(b, ah, upper, Vector3.forward, Mathf.PI, 0.02f * k, 0.045f * k, 0.1f * k, out Vector3 cn);
                    // Dome facing out from the elbow.
                    couter.Ellipsoid(cp, Vector3.Cross(upper, cn).normalized * 0.04f * k, upper * 0.045f * k, cn * 0.03f * k, mat, 14, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                    // The wing's angle is 0 on the left arm and π on the right.
                    Vector3 wp = OnBody(b, ah, upper, Vector3.forward, Mathf.PI * 0.5f + s * Mathf.PI * 0.5f, 0.022f * k, 0.045f * k, 0.1f * k, out Vector3 wn);
                    // A thin plate, 0.008k deep.
                    couter.Ellipsoid(wp, upper * 0.04f * k, Vector3.Cross(upper, wn).normalized * 0.035f * k, wn * 0.008f * k, mat, 12, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                    // Rivet on the cap's top.
                    couter.Cabochon(cp + cn * 0.03f * k, cn, 0.007f * k, 0.007f * k, 0.005f * k, Brass, 8);
                    // Filed on the forearm bone.
                    Put(d, b, sw + "ForeArm", "chest", couter);

                    // a ring of brass rivets along the pauldron's lower edge
                    var rivets = new GearMesh();
                    // The same centre as Chest's pauldron.
                    Vector3 po = ar + Vector3.up * 0.04f * k;
                    // The same radius as Chest's pauldron.
                    float pr = (set == "Plate" ? 0.12f : 0.1f) * k;
                    // Seven rivets round the pauldron.
                    for (int i = 0; i < 7; i++)
                    {
                        // Even angles round the ring.
                        float a = 2f * Mathf.PI * i / 7f;
                        // Placed 7% and 2% beyond the dome's x and z radii, just below its centre
                        // height.
                        Vector3 p = po + new Vector3(Mathf.Cos(a) * pr * 1.07f, -0.003f * k, Mathf.Sin(a) * pr * 1.02f);
                        // Normals tilt upward (0.3) to follow the dome's lower curve.
                        rivets.Cabochon(p, new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)).normalized, 0.006f * k, 0.006f * k, 0.004f * k, Brass, 6);
                    }
                    // Filed on the upper-arm bone.
                    Put(d, b, sw + "Arm", "chest", rivets);

                    // buckled strap round the vambrace
                    var vstrap = new GearMesh();
                    // Axis from the forearm toward the hand.
                    Vector3 fore = (hd - ah).normalized;
                    // The strap sits at 55% of the forearm, over the vambrace, which starts at 5%
                    // and is padded 0.018k.
                    Trim(vstrap, b, Vector3.Lerp(ah, hd, 0.55f), fore, Vector3.forward, 0.018f * k, 0.022f * k, Strap, k, 0.1f * k);
                    // The buckle is at π/2 around the forearm.
                    Vector3 vb = OnBody(b, Vector3.Lerp(ah, hd, 0.55f), fore, Vector3.forward, Mathf.PI * 0.5f, 0.025f * k, 0.04f * k, 0.1f * k, out Vector3 vn);
                    // Buckle at 0.7 scale.
                    Buckle(vstrap, vb, vn, fore, k * 0.7f);
                    // Filed on the forearm bone.
                    Put(d, b, sw + "ForeArm", "chest", vstrap);
                }
                // Ends the plate branch early.
                return;
            }

            // a strap round each upper arm on leather and mail
            if (set == "ChainShirt" || set == "StuddedLeather")
            {
                // Once per side.
                for (int s = -1; s <= 1; s += 2)
                {
                    // Bone-name prefix for this side.
                    string sw = s < 0 ? "Left" : "Right";
                    // Upper-arm bone positions.
                    Vector3 ar = b.P(sw + "Arm"), ah = b.P(sw + "ForeArm");
                    // 48% for leather and 88% for mail, just inside the sleeve ends at 50% and
                    // 90%.
                    Vector3 along = Vector3.Lerp(ar, ah, set == "StuddedLeather" ? 0.48f : 0.88f);
                    // A new mesh for the arm strap.
                    var strap = new GearMesh();
                    // Ignores points nearer the Spine2–Hips line so the torso does not inflate the
                    // strap.
                    Trim(strap, b, along, (ah - ar).normalized, Vector3.forward, 0.020f * k, 0.017f * k, set == "ChainShirt" ? Strap : DarkLeather, k, 0.12f * k, arc0: 0f, arc1: 2 * Mathf.PI, avA: b.P("Spine2"), avB: hips);
                    // Filed on the upper-arm bone.
                    Put(d, b, sw + "Arm", "chest", strap);
                }
            }
        }

        /// <summary>Leg armour: a hip shell, thigh and shin shells per leg, knee cops on the plate sets, cuisses and greaves on half and full plate, tassets on full plate, then the leg detail.</summary>
        public static void Legs(GearDesign d, GearBody b, string id)
        {
            // Removes every "Legs" from the id, e.g. "PlateLegs" becomes "Plate".
            string set = id.Replace("Legs", "");
            // Body scale.
            float k = b.K;
            // Base material for this set.
            GearMat mat = SetMat(set);
            // Only half and full plate get cuisses and greaves.
            bool plated = set == "HalfPlate" || set == "Plate";
            // Mail and leather use their set material for the base layer; every other set gets
            // plain leather.
            GearMat cloth = set == "ChainShirt" ? mat : set == "StuddedLeather" ? mat : Leather(0.3f, 0.2f, 0.13f);
            // Hips bone position.
            Vector3 hips = b.P("Hips");
            // A new mesh for the seat.
            var seat = new GearMesh();
            // The seat runs from 35% Hips→Spine down to 0.13k below the hips.
            Shell(seat, b, Vector3.Lerp(hips, b.P("Spine"), 0.35f), hips - Vector3.up * 0.13f * k, Vector3.right, 0.01f * k, 0.17f * k, 0.12f * k, cloth, 5, 28, 0f, 2f * Mathf.PI, maxR: 0.22f * k);
            // Filed on Hips under the "legs" tune.
            Put(d, b, "Hips", "legs", seat);
            // s=−1 is the left leg and s=+1 the right.
            for (int s = -1; s <= 1; s += 2)
            {
                // se names the other leg, used as the avoid segment.
                string sw = s < 0 ? "Left" : "Right", se = s < 0 ? "Right" : "Left";
                // Bone positions for this leg and the other.
                Vector3 up = b.P(sw + "UpLeg"), lg = b.P(sw + "Leg"), ft = b.P(sw + "Foot"), eup = b.P(se + "UpLeg"), elg = b.P(se + "Leg");

                // A new mesh for the thigh.
                var thigh = new GearMesh();
                // The shell runs slightly past the knee (1.02) and ignores points nearer the other
                // leg.
                Shell(thigh, b, Vector3.Lerp(up, lg, 0.02f), Vector3.Lerp(up, lg, 1.02f), Vector3.right, 0.012f * k, 0.085f * k, 0.085f * k, cloth, 4, 18, 0f, 2f * Mathf.PI, avoidA: eup, avoidB: elg, maxR: 0.16f * k);
                // Filed on the thigh bone.
                Put(d, b, sw + "UpLeg", "legs", thigh);

                // A new mesh for the shin.
                var shin = new GearMesh();
                // The shin shell covers the knee to 92% toward the foot.
                Shell(shin, b, Vector3.Lerp(lg, ft, 0f), Vector3.Lerp(lg, ft, 0.92f), Vector3.right, 0.010f * k, 0.06f * k, 0.06f * k, cloth, 4, 16, 0f, 2f * Mathf.PI, maxR: 0.12f * k);
                // Filed on the shin bone.
                Put(d, b, sw + "Leg", "legs", shin);

                // Knee cops for the plate sets and the breastplate set.
                if (plated || set == "Breastplate")
                {
                    // knee cop seated on the front of the knee
                    var kn = new GearMesh();
                    // Default knee reach.
                    float kh = 0.06f * k;
                    // Uses the body's forward reach at the knee when one is found.
                    if (b.HasSurf) { float r = b.Reach(Matrix4x4.TRS(lg, Quaternion.identity, Vector3.one), Vector3.zero, Vector3.forward, 0.03f * k, 0.98f, float.MaxValue); if (!float.IsNaN(r)) kh = r; }
                    // The cop sits 0.012k in front of that surface.
                    Vector3 boss = lg + Vector3.forward * (kh + 0.012f * k);
                    // The HalfPlate material is the shared Steel, so every cop is steel whatever
                    // the set.
                    kn.Ellipsoid(boss, Vector3.right * 0.07f * k, Vector3.up * 0.075f * k, Vector3.forward * 0.04f * k, SetMat("HalfPlate"), 16, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                    // Small point on the front of the cop.
                    kn.Gem(boss + Vector3.forward * 0.02f * k, Vector3.forward, 0.012f * k, SetMat("HalfPlate"), 4, 1f, 0.3f, 0.2f, 1f);
                    // Filed on the shin bone.
                    Put(d, b, sw + "Leg", "legs", kn);
                }

                // Cuisse and greave only for half and full plate.
                if (plated)
                {
                    // cuisse: all round on full plate, the front arc on half plate
                    var cuisse = new GearMesh();
                    // With the axis pointing down the thigh and side +x, π/2 faces front.
                    // HalfPlate's arcs cover the front and that leg's outer side (π for left, 0
                    // for right).
                    float a0 = set == "Plate" ? 0f : s < 0 ? Mathf.PI * 0.3f : -Mathf.PI * 0.05f;
                    // End of the cuisse arc.
                    float a1 = set == "Plate" ? 2f * Mathf.PI : s < 0 ? Mathf.PI * 1.05f : Mathf.PI * 0.7f;
                    // The cuisse is padded 0.034k, outside the 0.012k thigh shell.
                    Shell(cuisse, b, Vector3.Lerp(up, lg, 0.1f), Vector3.Lerp(up, lg, 0.98f), Vector3.right, 0.034f * k, 0.09f * k, 0.09f * k, mat, 3, 16, a0, a1, avoidA: eup, avoidB: elg, maxR: 0.16f * k);
                    // Filed on the thigh bone.
                    Put(d, b, sw + "UpLeg", "legs", cuisse);

                    // A new mesh for the greave.
                    var greave = new GearMesh();
                    // The greave is padded 0.024k over the 0.010k shin shell.
                    Shell(greave, b, Vector3.Lerp(lg, ft, 0.04f), Vector3.Lerp(lg, ft, 0.95f), Vector3.right, 0.024f * k, 0.065f * k, 0.065f * k, mat, 4, 18, 0f, 2f * Mathf.PI, maxR: 0.12f * k);
                    // Filed on the shin bone.
                    Put(d, b, sw + "Leg", "legs", greave);
                }
                // Full plate adds tassets.
                if (set == "Plate")
                {
                    // three overlapping tassets over the top of the thigh
                    var tassets = new GearMesh();
                    // Three tassets.
                    for (int i = 0; i < 3; i++)
                    {
                        // The tassets start at −0.02, 0.055 and 0.13 along the thigh.
                        float top2 = -0.02f + 0.075f * i;
                        // Each tasset spans 0.11, so neighbours overlap.
                        float bot2 = top2 + 0.11f;
                        // Each tasset is raised 0.05k, with its pad growing 0.007k per plate so
                        // lower ones sit outside; the arc covers the front and outer side.
                        Shell(tassets, b, Vector3.Lerp(up, lg, top2) + Vector3.up * 0.05f * k, Vector3.Lerp(up, lg, bot2) + Vector3.up * 0.05f * k, Vector3.right, (0.04f + 0.007f * i) * k, 0.10f * k, 0.10f * k, mat, 2, 14, s < 0 ? Mathf.PI * 0.35f : -Mathf.PI * 0.1f, s < 0 ? Mathf.PI * 1.1f : Mathf.PI * 0.65f, avoidA: eup, avoidB: elg, maxR: 0.18f * k);
                    }
                    // All three share one mesh but are separate submeshes.
                    Put(d, b, sw + "UpLeg", "legs", tassets);
                }
            }
            // Adds straps, studs and rivets on top of these shells.
            LegsDetail(d, b, set, mat);
        }

        /// <summary>
        /// Adds per-set straps, studs, patches and rivets on each leg; pieces are split into thigh
        /// and shin meshes and Put skips any that stay empty.
        /// </summary>
        private static void LegsDetail(GearDesign d, GearBody b, string set, GearMat mat)
        {
            // Body scale.
            float k = b.K;
            // Once per leg.
            for (int s = -1; s <= 1; s += 2)
            {
                // This leg's bone prefix, plus the other leg's for avoid tests.
                string sw = s < 0 ? "Left" : "Right", se = s < 0 ? "Right" : "Left";
                // Bone positions for this leg and the other.
                Vector3 up = b.P(sw + "UpLeg"), lg = b.P(sw + "Leg"), ft = b.P(sw + "Foot"), eup = b.P(se + "UpLeg"), elg = b.P(se + "Leg");
                // Both axes point down the leg.
                Vector3 thighAx = (lg - up).normalized, shinAx = (ft - lg).normalized;
                // The outer side is the −x direction (π) on the left leg and +x (0) on the right.
                float outAng = s < 0 ? Mathf.PI : 0f; // outer side of this leg
                // Detail placed on the thigh.
                var thigh = new GearMesh();
                // Detail placed on the shin.
                var shin = new GearMesh();
                // One case per set; the default covers half plate, full plate and any other set.
                switch (set)
                {
                    // Studded leather: studs and a knee patch.
                    case "StuddedLeather":
                    {
                        // rows of brass studs down the front of the thigh and a leather knee patch
                        for (int r = 0; r < 4; r++)
                            Rivets(thigh, b, Vector3.Lerp(up, lg, 0.25f + r * 0.17f), thighAx, Vector3.right, 0.016f * k, Brass, 4, 0.0055f * k, Mathf.PI * 0.3f, Mathf.PI * 0.7f, 0.08f * k, 0.16f * k);
                        // The knee patch sits at π/2, the front of the knee, with a 0.06k
                        // fallback.
                        Vector3 kp = OnBody(b, lg, thighAx, Vector3.right, Mathf.PI * 0.5f, 0.016f * k, 0.06f * k, 0.12f * k, out Vector3 kn);
                        // The patch is filed with the shin pieces.
                        shin.Ellipsoid(kp, Vector3.right * 0.045f * k, Vector3.up * 0.05f * k, kn * 0.012f * k, DarkLeather, 14, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                        // Ends the studded leather case.
                        break;
                    }
                    // Mail leaves the thigh mesh empty.
                    case "ChainShirt":
                        // straps below the knee and at the ankle
                        Trim(shin, b, Vector3.Lerp(lg, ft, 0.1f), shinAx, Vector3.right, 0.018f * k, 0.016f * k, Strap, k, 0.12f * k);
                        // Ankle strap at 88% down the shin.
                        Trim(shin, b, Vector3.Lerp(lg, ft, 0.88f), shinAx, Vector3.right, 0.018f * k, 0.016f * k, Strap, k, 0.12f * k);
                        // Ends the mail case.
                        break;
                    // Breastplate: garter straps above and below the knee.
                    case "Breastplate":
                        // garter straps above and below the knee
                        Trim(thigh, b, Vector3.Lerp(up, lg, 0.9f), thighAx, Vector3.right, 0.016f * k, 0.017f * k, Strap, k, 0.16f * k, 0f, 2f * Mathf.PI, eup, elg);
                        // Garter just below the knee at 13%.
                        Trim(shin, b, Vector3.Lerp(lg, ft, 0.13f), shinAx, Vector3.right, 0.016f * k, 0.015f * k, Strap, k, 0.12f * k);
                        // Ends the breastplate case.
                        break;
                    // Half plate, full plate and any other set.
                    default:
                    {
                        // buckled greave straps on the outer side, a side wing on the knee cop and rivets down the cuisse
                        foreach (float z in new[] { 0.32f, 0.7f })
                        {
                            // Straps at 32% and 70% down the shin.
                            Vector3 at = Vector3.Lerp(lg, ft, z);
                            // Each strap covers only ±0.6 rad about the outer side, 0.03k out.
                            Trim(shin, b, at, shinAx, Vector3.right, 0.016f * k, 0.03f * k, Strap, k, 0.12f * k, outAng - 0.6f, outAng + 0.6f);
                            // The buckle sits at the outer side, just beyond the strap.
                            Vector3 bp = OnBody(b, at, shinAx, Vector3.right, outAng, 0.033f * k, 0.06f * k, 0.12f * k, out Vector3 bn);
                            // Buckle at 0.7 scale.
                            Buckle(shin, bp, bn, shinAx, k * 0.7f);
                        }
                        // Side wing on the outer side of the knee.
                        Vector3 wp = OnBody(b, lg, thighAx, Vector3.right, outAng, 0.03f * k, 0.06f * k, 0.12f * k, out Vector3 wn);
                        // A thin dome 0.01k deep.
                        shin.Ellipsoid(wp, thighAx * 0.045f * k, Vector3.forward * 0.04f * k, wn * 0.01f * k, mat, 14, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2, false);
                        float ra = outAng + (s < 0 ? -0.5f : 0.5f);
                        // Four rivets, one per call, at 20%, 40%, 60% and 80% down the thigh.
                        for (int i = 0; i < 4; i++)
                            Rivets(thigh, b, Vector3.Lerp(up, lg, 0.2f + i * 0.2f), thighAx, Vector3.right, 0.04f * k, Brass, 1, 0.006f * k, ra, ra, 0.09f * k, 0.16f * k);
                        // Ends the default case.
                        break;
                    }
                }
                // Filed on the thigh bone; empty for mail.
                Put(d, b, sw + "UpLeg", "legs", thigh);
                // Filed on the shin bone.
                Put(d, b, sw + "Leg", "legs", shin);
            }
        }

        // ═══ Helms: skull shell + per-set trim ═══
        public static Texture2D QuiltTex()
        {
            // The name matches the "quilt" tag on the Under material.
            var t = GearTex.New(64, 64, "quilt");
            // Pixel buffer in row-major order.
            var px = new Color[64 * 64];
            // Walks every row.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // diamond pillows with sunken seams
                    float u = x / 64f * 4f, v = y / 64f * 4f;
                    // Distances to the two families of diagonal seam lines; u and v span four
                    // tiles across the texture.
                    float d1 = Mathf.Abs(Mathf.Repeat(u + v, 1f) - 0.5f), d2 = Mathf.Abs(Mathf.Repeat(u - v, 1f) - 0.5f);
                    // seam is 0 on a seam line and 1 at a pillow centre.
                    float seam = Mathf.Min(d1, d2) * 2f;
                    // Brightness rises from 0.62 on the seam to 1.0 once seam reaches 0.625.
                    float pil = 0.62f + 0.38f * Mathf.Sqrt(Mathf.Clamp01(seam * 1.6f));
                    // Two of every three pixels close to a seam are darkened by 0.75, making a
                    // dashed stitch.
                    if (seam < 0.06f && (x + y) % 3 != 0) pil *= 0.75f; // dashed stitching along the seams
                    // A per-pixel hash adds up to 6% variation.
                    pil *= 0.94f + 0.06f * GearTex.Hash(x, y, 7);
                    // Greyscale with alpha 1.
                    px[y * 64 + x] = new Color(pil, pil, pil, 1);
                }
            // Apply(true) uploads the pixels and rebuilds the mipmaps.
            t.SetPixels(px); t.Apply(true); return t;
        }
        /// <summary>
        /// Greyscale texture of staggered mail rings, named "mail" to match the ChainShirt
        /// material's tag.
        /// </summary>
        public static Texture2D MailTex()
        {
            // staggered rows of mail rings with dark gaps between them
            var t = GearTex.New(64, 64, "mail");
            // Pixel buffer in row-major order.
            var px = new Color[64 * 64];
            // Walks every row.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Each ring cell is 8 px wide and 6 px tall.
                    float ucell = x / 8f, vcell = y / 6f;
                    // Odd rows shift half a cell sideways.
                    float row = Mathf.Floor(vcell), staggered = ucell + (row % 2) * 0.5f;
                    // Position within the cell, centred on 0.
                    float lx = staggered - Mathf.Floor(staggered) - 0.5f, ly = vcell - row - 0.5f;
                    // A pixel is lit when its stretched distance from the cell centre is within
                    // 0.1 of 0.32, which draws the ring.
                    float lit = Mathf.Abs(Mathf.Sqrt(lx * lx + ly * ly * 1.6f) - 0.32f) < 0.1f ? 1f : 0.35f;
                    // Ring pixels come out at 1.0 and gaps at 0.55+0.45·0.35≈0.71.
                    float a = 0.55f + 0.45f * lit;
                    // Greyscale with alpha 1.
                    px[y * 64 + x] = new Color(a, a, a, 1);
                }
            // Apply(true) uploads the pixels and rebuilds the mipmaps.
            t.SetPixels(px); t.Apply(true); return t;
        }

        /// <summary>
        /// True only when the id ends with "Helm" and the rest names a set, e.g. "PlateHelm"; a
        /// bare "Helm" leaves an empty name and fails.
        /// </summary>
        public static bool IsHelm(string id) { return id.EndsWith("Helm") && Array.IndexOf(Sets, id.Replace("Helm", "")) >= 0; }

        /// <summary>
        /// Returns HiddenHat for every id.
        /// </summary>
        public static ItemDrop.ItemData.HelmetHairType HelmHair(string id) { return ItemDrop.ItemData.HelmetHairType.HiddenHat; }

        /// <summary>
        /// hc is the head centre, ex/ey/ez the head's half-extents and k the scale; every piece is
        /// added straight to m.
        /// </summary>
        public static void Helm(GearMesh m, string id, Vector3 hc, float ex, float ey, float ez, float k)
        {
            // Removes "Helm" to get the set name.
            string set = id.Replace("Helm", "");
            // Base material for this set.
            GearMat mat = SetMat(set);
            // Any set other than the four named ones builds the great helm.
            switch (set)
            {
                // Studded leather: a padded cap with studs, seams and a band.
                case "StuddedLeather":
                {
                    // padded leather cap: studded rim, crossed crown seams and a headband
                    float a = 1.07f;
                    // Cap 7% larger than the head, with its angle range starting at −0.1, a little
                    // below the centre line.
                    m.Ellipsoid(hc + Vector3.up * 0.01f * k, Vector3.right * ex * a, Vector3.up * ey * a, Vector3.forward * ez * a, mat, 22, -0.1f, Mathf.PI * 0.5f, 8, 0f, Mathf.PI * 2, false);
                    // 14 studs round the rim at the head centre's height, 2% outside the cap.
                    for (int i = 0; i < 14; i++) { float t = Mathf.PI * 2 * i / 14f; m.Ball(hc + new Vector3(Mathf.Cos(t) * ex * a * 1.02f, 0f, Mathf.Sin(t) * ez * a * 1.02f), 0.006f * k, Brass, 6); }
                    // Both seams are centred on the cap's centre.
                    Vector3 crown = hc + Vector3.up * 0.01f * k;
                    // Front-to-back seam points.
                    var seamFB = new List<Vector3>();
                    // Side-to-side seam points.
                    var seamLR = new List<Vector3>();
                    // 17 points per seam.
                    for (int i = 0; i <= 16; i++)
                    {
                        // Angles from −0.05 to π+0.05 carry the seams slightly past the rim at
                        // each end.
                        float t = Mathf.Lerp(-0.05f, Mathf.PI + 0.05f, i / 16f);
                        // Front-to-back seam in the y–z plane, 1% outside the cap.
                        seamFB.Add(crown + new Vector3(0f, Mathf.Sin(t) * ey * a * 1.01f, Mathf.Cos(t) * ez * a * 1.01f));
                        // Side-to-side seam in the x–y plane.
                        seamLR.Add(crown + new Vector3(Mathf.Cos(t) * ex * a * 1.01f, Mathf.Sin(t) * ey * a * 1.01f, 0f));
                    }
                    // The front-to-back seam is slightly thicker.
                    m.Path(seamFB, _ => 0.0035f * k, DarkLeather, 5, true, 1f);
                    // Side-to-side seam.
                    m.Path(seamLR, _ => 0.003f * k, DarkLeather, 5, true, 1f);
                    // Headband just below the head centre.
                    m.Torus(hc - Vector3.up * 0.004f * k, Vector3.right * ex * a * 1.015f, Vector3.forward * ez * a * 1.015f, 0.006f * k, DarkLeather, 40, 5, 0f, 2f * Mathf.PI, 2.2f);
                    // Ends the leather case.
                    break;
                }
                // Mail coif with a cape and a band.
                case "ChainShirt":
                {
                    // mail coif: close hood with a flared cape round the neck, and a leather band
                    float a = 1.08f;
                    // Hood 8% larger than the head, angle range starting at −0.15.
                    m.Ellipsoid(hc, Vector3.right * ex * a, Vector3.up * ey * a, Vector3.forward * ez * a, mat, 24, -0.15f, Mathf.PI * 0.5f, 9, 0f, Mathf.PI * 2, false);
                    // Cape ring list.
                    var cowl = new List<GearMesh.Ring>();
                    // Six rings drop from 0.015k to 0.175k below the centre, widen to 1.25× and
                    // are set back 0.01k.
                    for (int i = 0; i <= 5; i++) { float v = i / 5f, sc = Mathf.Lerp(1f, 1.25f, v); cowl.Add(new GearMesh.Ring(hc - Vector3.up * (0.015f + v * 0.16f) * k - Vector3.forward * 0.01f * k, Vector3.right * ex * a * sc, Vector3.forward * ez * a * sc)); }
                    // Only the arc from 0.62π to 1.76π is built, so the face is left open.
                    m.Loft(cowl, mat, 24, false, false, Mathf.PI * 0.62f, Mathf.PI * 1.76f, false); // cape open at the face
                    // Leather band 0.025k above the centre.
                    m.Torus(hc + Vector3.up * 0.025f * k, Vector3.right * ex * a * 1.02f, Vector3.forward * ez * a * 1.02f, 0.007f * k, Strap, 40, 5, 0f, 2f * Mathf.PI, 2.4f);
                    // Ends the mail case.
                    break;
                }
                // Kettle hat with a brim, studs and a crest.
                case "Breastplate":
                {
                    // kettle hat: rounded skull, wide brim, studs round the band and a crest ridge
                    float a = 1.10f;
                    // Skull 10% larger than the head, raised 0.015k.
                    m.Ellipsoid(hc + Vector3.up * 0.015f * k, Vector3.right * ex * a, Vector3.up * ey * a, Vector3.forward * ez * a, mat, 22, 0f, Mathf.PI * 0.5f, 8, 0f, Mathf.PI * 2, false);
                    // Brim origin.
                    var t = hc + Vector3.up * 0.012f * k;
                    // The brim flares from the skull radius to 1.55–1.58× while dropping 0.03k;
                    // ez/ex makes the lathe match the head's oval.
                    m.Lathe(t, Vector3.up, new[] { new Vector2(ex * a, 0f), new Vector2(ex * a * 1.55f, -0.03f * k), new Vector2(ex * a * 1.58f, -0.024f * k), new Vector2(ex * a, 0.006f * k) }, mat, 28, 1f, ez / ex);
                    // Rolled edge at 1.565×, just inside the brim's outer edge.
                    m.Torus(t - Vector3.up * 0.028f * k, Vector3.right * ex * a * 1.565f, Vector3.forward * ez * a * 1.565f, 0.0045f * k, mat, 48, 5, 0f, 2f * Mathf.PI, 1f); // rolled brim edge
                    // 16 studs round the band, 1% outside the skull, facing outward.
                    for (int i = 0; i < 16; i++) { float ag = 2f * Mathf.PI * i / 16f; Vector3 pp = new Vector3(Mathf.Cos(ag), 0f, Mathf.Sin(ag)); m.Cabochon(t + Vector3.up * 0.014f * k + new Vector3(pp.x * ex * a, 0, pp.z * ez * a) * 1.01f, pp, 0.0045f * k, 0.0045f * k, 0.003f * k, Brass, 6); } // studs round the band
                    // Crest points.
                    var cr = new List<Vector3>();
                    // The angle runs from 0.1 to π−0.1, stopping 0.1 rad short of the brim at
                    // front and back.
                    for (int i = 0; i <= 14; i++) { float y = Mathf.Lerp(0.1f, 3.0415928f, i / 14f); cr.Add(hc + Vector3.up * 0.015f * k + new Vector3(0, Mathf.Sin(y) * ey * a * 1.01f, Mathf.Cos(y) * ez * a * 1.01f)); }
                    // A ridge of radius 0.005k along the crown.
                    m.Path(cr, _ => 0.005f * k, mat, 6, true, 0.5f); // crest ridge front to back
                    // Ends the kettle hat case.
                    break;
                }
                // Sallet: a lathed skull over a mail aventail.
                case "HalfPlate":
                {
                    // sallet: lathed skull over a mail aventail, brass band, studs and a plume socket
                    float a = 1.13f;
                    // Skull lathe profile.
                    var prof = new List<Vector2>();
                    // 12 steps give 13 profile points.
                    int n = 12;
                    // The radius falls as cos^0.8 toward the top and the height is boosted up to
                    // 30% at the crown (1+0.3x²); the 0.001 floor keeps the apex radius above
                    // zero.
                    for (int i = 0; i <= n; i++) { float x = i / (float)n, ang = x * Mathf.PI * 0.5f; prof.Add(new Vector2(Mathf.Max(0.001f, ex * a * Mathf.Pow(Mathf.Max(0, Mathf.Cos(ang)), 0.8f)), ey * a * Mathf.Sin(ang) * (1f + 0.3f * x * x))); }
                    // The skull is lathed 0.01k below the centre, scaled by ez/ex to the head's
                    // oval.
                    m.Lathe(hc - Vector3.up * 0.01f * k, Vector3.up, prof, mat, 26, 1f, ez / ex);
                    // The mail material comes from the ChainShirt set.
                    var base_ = SetMat("ChainShirt"); // aventail in mail
                    // Aventail ring list.
                    var mail = new List<GearMesh.Ring>();
                    // Five rings hang to 0.16k below the centre and widen to 1.3×.
                    for (int i = 0; i <= 4; i++) { float t = i / 4f, sc = Mathf.Lerp(1f, 1.3f, t); mail.Add(new GearMesh.Ring(hc - Vector3.up * (0.02f + t * 0.14f) * k, Vector3.right * ex * a * sc, Vector3.forward * ez * a * sc)); }
                    // Uses the same open face arc as the coif.
                    m.Loft(mail, base_, 24, false, false, Mathf.PI * 0.62f, Mathf.PI * 1.76f, false);
                    // Band height, just below the centre.
                    var sep = hc - Vector3.up * 0.005f * k;
                    // Brass band at the skull's edge.
                    m.Torus(sep, Vector3.right * ex * a * 1.0f, Vector3.forward * ez * a * 1.0f, 0.006f * k, Brass, 40, 5, 0f, 2f * Mathf.PI, 2.4f);
                    // studs along the band, and a plume socket
                    for (int i = 0; i < 18; i++) { float g = 2f * Mathf.PI * i / 18f; Vector3 p = new Vector3(Mathf.Cos(g), 0f, Mathf.Sin(g)); m.Cabochon(sep + new Vector3(p.x * ex * a, 0, p.z * ez * a) * 1.03f, p, 0.004f * k, 0.004f * k, 0.003f * k, mat, 6); }
                    // The plume socket sits behind the crown, near its top, tilted backward.
                    m.Tube(hc + new Vector3(0, ey * a * 0.9f, -ez * 0.55f), hc + new Vector3(0f, ey * a * 1.05f, -ez * 0.70f), 0.006f * k, 0.005f * k, Brass, 8, true); // plume socket
                    // Ends the sallet case.
                    break;
                }
                // Great helm: a barrel skull with a face plate, bands and a plume.
                default: // Plate
                {
                    // great helm: barrel skull, eye slit with brass cross bars, breaths, brass bands and a plume
                    float r1 = -0.17f * k, r2 = ey * 1.12f;
                    // Skull ring list.
                    var ring = new List<GearMesh.Ring>();
                    // 12 steps give 13 rings.
                    int skull = 12;
                    // Builds the skull from the lower edge up.
                    for (int i = 0; i <= skull; i++)
                    {
                        // Fraction up the skull.
                        float u = i / (float)skull;
                        // a is the ring height and b its width factor.
                        float a, b;
                        // The first 60% is a straight cylinder from r1 (0.17k below the centre) up
                        // to 0.55·r2.
                        if (u <= 0.6f) { a = Mathf.Lerp(r1, r2 * 0.55f, u / 0.6f); b = 1f; }
                        else { float ang = (u - 0.6f) / 0.4f * Mathf.PI * 0.5f; a = r2 * 0.55f + Mathf.Sin(ang) * r2 * 0.6f; b = Mathf.Max(0.04f, Mathf.Cos(ang)); }
                        // Rings are 1.12× the head, with z widened a further 5%.
                        ring.Add(new GearMesh.Ring(hc + Vector3.up * a, Vector3.right * ex * 1.12f * b, Vector3.forward * ez * 1.12f * 1.05f * b));
                    }
                    // The crown end is closed.
                    m.Loft(ring, mat, 28, false, true, 0f, 2f * Mathf.PI, false);
                    // eye slit (a black box just proud of the face) with a nose bar and an eyebar
                    float h2 = r2 * 1.15f;
                    // Near-black for the slit and breaths.
                    var dark = new GearMat(new Color(0.03f, 0.03f, 0.03f), 0f, 0.1f, 0f, null);
                    // The eye slit sits 0.001 in front of the face plane.
                    m.Box(hc + new Vector3(0, -0.005f * k, ez * 1.12f * 1.05f + 0.001f), new Vector3(ex * 1.3f, 0.012f * k, 0.004f * k), dark);
                    // Vertical nose bar over the slit.
                    m.Box(hc + new Vector3(0, -0.06f * k, ez * 1.12f * 1.05f + 0.004f), new Vector3(0.018f * k, 0.12f * k, 0.008f * k), Brass);
                    // Horizontal eyebar across the slit.
                    m.Box(hc + new Vector3(0, 0.025f * k, ez * 1.12f * 1.05f + 0.004f), new Vector3(ex * 1.5f, 0.014f * k, 0.008f * k), Brass); // eyebar
                    // 4 rows of breaths on each side, set slightly inside the face (0.98) so they
                    // read as holes.
                    for (int i = 0; i < 4; i++) for (int s = -1; s <= 1; s += 2) m.Box(hc + new Vector3(s * ex * 0.45f, -0.06f * k - i * 0.018f * k, ez * 1.12f * 0.98f), new Vector3(0.025f * k, 0.004f * k, 0.01f * k), dark);
                    // brass bands round the skull and the lower edge
                    m.Torus(hc + Vector3.up * r2 * 0.55f, Vector3.right * ex * 1.12f * 1.01f, Vector3.forward * ez * 1.12f * 1.06f, 0.005f * k, Brass, 44, 5, 0f, 2f * Mathf.PI, 2.2f);
                    // Lower band at the bottom edge, 0.008k above r1.
                    m.Torus(hc + Vector3.up * (r1 + 0.008f * k), Vector3.right * ex * 1.12f * 1.01f, Vector3.forward * ez * 1.12f * 1.06f, 0.006f * k, Brass, 44, 5, 0f, 2f * Mathf.PI, 2.2f);
                    // Four studs running up the face below the nose bar.
                    for (int i = 0; i < 4; i++) m.Cabochon(hc + new Vector3(0, -0.11f * k + i * 0.025f * k, ez * 1.12f * 1.05f + 0.009f), Vector3.forward, 0.004f * k, 0.004f * k, 0.003f * k, mat, 6); // studs down the front
                    // plume
                    var mane = new GearMat(new Color(0.7f, 0.1f, 0.1f), 0, 0.1f, 0f, "fur");
                    // Plume centre line.
                    var skey = new List<Vector3>();
                    // From 0.5·ez in front to 1.5·ez behind, arching 0.05k and dropping 0.05k
                    // toward the back.
                    for (int i = 0; i <= 10; i++) { float t = i / 10f; skey.Add(hc + new Vector3(0, h2 - 0.01f * k + Mathf.Sin(t * Mathf.PI) * 0.05f * k - t * 0.05f * k, Mathf.Lerp(ez * 0.5f, -ez * 1.5f, t))); }
                    // The radius follows sin(uπ), clamped so it starts at about 0.16 of full width
                    // at the front and tapers to near zero at the back.
                    m.Path(skey, u => 0.025f * k * Mathf.Sin(Mathf.Clamp(u, 0.05f, 1f) * Mathf.PI), mane, 8, true, 0.5f);
                    // Ends the great helm case.
                    break;
                }
            }
        }
    }
}
