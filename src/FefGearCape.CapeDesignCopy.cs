/*
 * Builds procedurally drawn capes, cloaks, robes and hoods for a body, and a cloth texture for
 * each style. Init fills a static table of cape specs on the first Spec call and registers a
 * texture factory for each id. Design looks up the spec and builds the rigid parts in chest space:
 * clasps, chain, cords, an optional collar and lowered hood, and a raised hood fitted to the head.
 * ShowCloth gets the hanging sheet's grid from RestShape and turns it into double-sided triangles.
 * RestShape shortens columns with HemF and, when the body has a measurable surface, uses Reach to
 * lift the top rows onto the shoulders and push points behind the body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Capes, cloaks, robes and the spell-resistance mantle. The cloth is a rectangular grid of points hung from
    // the neck to the hem, built in its rest pose and pushed back out of the body surface where it would sink in.
    public static class FefGearCape
    {
        /// <summary>
        /// The grid's column count. With 13 columns, column 6 sits at u = 0.5, so x = 0 there.
        /// Changing it changes the vertex count, the UV spacing and the points where HemF is
        /// sampled.
        /// </summary>
        public const int Cols = 13;   // across width (odd so the centre line is a column)
        /// <summary>
        /// Rows also sets the segment count of the high collar's Shell and the number of points on
        /// the hood brim in Design.
        /// </summary>
        public const int Rows = 16;   // neck (row 0) -> hem (last row)
        /// <summary>
        /// Lists the same ten ids that Init registers. Spec does not consult this array.
        /// </summary>
        public static readonly string[] Ids =
        {
            "CloakProtection", "CloakDisplacement", "CloakBat", "CloakMantaRay", "CloakArachnida",
            "MantleSpellResistance", "RobeArchmagi", "CloakElvenkind", "RobeStars", "RobeEyes"
        };

        /// <summary>
        /// Static and shared by all callers. It stays empty until the first Spec call runs Init.
        /// </summary>
        private static readonly Dictionary<string, CapeSpec> s_specs = new Dictionary<string, CapeSpec>();

        /// <summary>
        /// The first lookup fills the table. An unknown id leaves TryGetValue's default, so the
        /// caller gets null, which Design treats as "build nothing".
        /// </summary>
        public static CapeSpec Spec(string id) { if (s_specs.Count == 0) { Init(); } s_specs.TryGetValue(id, out CapeSpec s); return s; }

        private static void Init()
        {
            // Registers the spec and a texture factory under "cape_" + id in GearTex.Custom.
            // Because the lambda captures the local string rather than the spec, the factory draws
            // by id through Pattern. Adding a duplicate id replaces the earlier entry.
            void Add(CapeSpec c) { s_specs[c.Id] = c; string id = c.Id; GearTex.Custom["cape_" + id] = () => Texture(id); }
            // Both metals use 0.65 in the same Metal_ call and are shared by several specs below.
            GearMat gold = GearMat.Metal_(GearMat.Gold, 0.65f), silver = GearMat.Metal_(GearMat.Silver, 0.65f);

            // Len is a fraction of the body's neck height, and WTop and WBot are widths at the
            // neck row and hem row before scaling by K. With no Hem set, HemF returns 1, giving a
            // straight hem.
            Add(new CapeSpec { Id = "CloakProtection", Len = 0.66f, WTop = 0.36f, WBot = 0.66f, HoodDown = true,
                Trim = silver, Clasp = silver, Gem = GearMat.Gem(new Color(0.55f, 0.75f, 1f), 0.5f) });
            Add(new CapeSpec { Id = "CloakDisplacement", Len = 0.86f, WTop = 0.38f, WBot = 0.72f, Hem = "round", HemDepth = 0.12f, Glow = 0.18f,
                Trim = GearMat.Metal_(new Color(0.55f, 0.4f, 0.8f), 0.65f), Clasp = GearMat.Metal_(new Color(0.55f, 0.4f, 0.8f), 0.65f), Gem = GearMat.Shine(new Color(0.5f, 1f, 0.95f), 1.1f) });
            // HemN = 5 puts five scallops across the width. Collar "bat" selects the spine fan in
            // Design.
            Add(new CapeSpec { Id = "CloakBat", Len = 0.7f, WTop = 0.42f, WBot = 0.95f, Hem = "bat", HemN = 5, HemDepth = 0.28f, Collar = "bat", Flare = 0.12f,
                Trim = GearMat.Leather(new Color(0.12f, 0.05f, 0.06f)), Clasp = GearMat.Metal_(new Color(0.25f, 0.24f, 0.26f), 0.5f), Gem = GearMat.Gem(new Color(0.8f, 0.05f, 0.08f), 0.6f) });
            Add(new CapeSpec { Id = "CloakMantaRay", Len = 0.6f, WTop = 0.44f, WBot = 1f, Hem = "round", HemDepth = 0.32f, HoodUp = true, Flare = 0.1f,
                Trim = GearMat.Leather(new Color(0.85f, 0.88f, 0.9f)), Clasp = GearMat.Metal_(new Color(0.75f, 0.92f, 0.95f), 0.65f), Gem = new GearMat(new Color(0.96f, 0.95f, 0.9f), 0.05f, 0.95f, 0.1f) });
            Add(new CapeSpec { Id = "CloakArachnida", Len = 0.8f, WTop = 0.38f, WBot = 0.7f, Hem = "tatter", HemDepth = 0.14f, Collar = "spider",
                Trim = GearMat.Metal_(new Color(0.12f, 0.12f, 0.13f), 0.6f), Clasp = GearMat.Metal_(new Color(0.12f, 0.12f, 0.13f), 0.6f), Gem = GearMat.Gem(new Color(0.85f, 0.05f, 0.05f), 0.7f) });
            // A short mantle: three hem points, each notched 35% of the length, with a high
            // collar.
            Add(new CapeSpec { Id = "MantleSpellResistance", Len = 0.34f, WTop = 0.46f, WBot = 0.62f, Hem = "points", HemN = 3, HemDepth = 0.35f, Collar = "high", Flare = 0.05f,
                Trim = gold, Clasp = gold, Gem = GearMat.Gem(new Color(0.6f, 0.3f, 1f), 0.8f) });
            Add(new CapeSpec { Id = "RobeArchmagi", Len = 0.96f, WTop = 0.42f, WBot = 0.86f, HoodUp = true, Collar = "mantle", Glow = 0.06f,
                Trim = gold, Clasp = gold, Gem = GearMat.Shine(new Color(0.75f, 0.85f, 1f), 1.2f) });
            Add(new CapeSpec { Id = "RobeStars", Len = 0.95f, WTop = 0.42f, WBot = 0.84f, HoodDown = true, Collar = "high", Trim = silver, Clasp = silver,
                Gem = GearMat.Shine(new Color(0.85f, 0.9f, 1f), 1.6f) });
            Add(new CapeSpec { Id = "RobeEyes", Len = 0.93f, WTop = 0.42f, WBot = 0.8f, Hem = "tatter", HemDepth = 0.06f, HoodUp = true, Collar = "mantle",
                Trim = GearMat.Metal_(GearMat.Bronze, 0.55f), Clasp = GearMat.Metal_(GearMat.Bronze, 0.55f), Gem = GearMat.Gem(new Color(0.95f, 0.8f, 0.2f), 0.9f) });
            // Pattern has no case for this id, so its texture falls through to the default green.
            Add(new CapeSpec { Id = "CloakElvenkind", Len = 0.72f, WTop = 0.36f, WBot = 0.66f, Hem = "leaf", HemN = 9, HemDepth = 0.08f, HoodUp = true, PointedHood = true,
                Trim = GearMat.Suede(new Color(0.2f, 0.3f, 0.18f)), Clasp = silver, Gem = GearMat.Gem(new Color(0.4f, 0.85f, 0.45f), 0.5f) });
        }

        // ----- the hanging sheet -----

        // Hem outline shapes: u in 0..1 across the width -> multiplier on the hanging length.
        public static float HemF(CapeSpec s, float u)
        {
            // Each shape returns 1 for full length, and smaller values pull that column's hem up.
            // For example, "round" with HemDepth 0.12 gives 0.88 at the sides (u = 0) and 1 at the
            // centre (u = 0.5).
            switch (s.Hem)
            {
                // The first factor cuts scallops with full length where sin(π·HemN·u) = 0. The
                // second factor trims the outer edges: at u = 0 it is 1 − 0.22 = 0.78, and at u =
                // 0.5 it is 1.
                case "bat": return (1f - s.HemDepth * Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * s.HemN * u)), 0.6f)) * (1f - 0.22f * Mathf.Pow(1f - Mathf.Sin(Mathf.PI * u), 2f));
                // Full-length points fall where the sine is zero. With HemN 3 that is u = 0, 1/3,
                // 2/3 and 1, so the centre (u = 0.5, |sin| = 1) is a notch at 1 − 0.35 = 0.65.
                case "points": return 1f - s.HemDepth * Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * s.HemN * u)), 0.8f);
                // |cos| is 1 at every u = j/HemN, giving full-length leaf tips. Between the tips
                // the hem rises by up to HemDepth.
                case "leaf": return 1f - s.HemDepth * (1f - Mathf.Abs(Mathf.Cos(Mathf.PI * s.HemN * u)));
                case "round": return 1f - s.HemDepth * (1f - Mathf.Sin(Mathf.PI * u));
                // The hash input is u rounded to 1/40 steps with fixed seeds, so the ragged
                // outline is the same on every call for a given spec. The 0.35 + 0.65·n factor
                // keeps each tear a part of HemDepth, and the sine term varies it further.
                case "tatter": { float n = GearTex.Hash(Mathf.RoundToInt(u * 40f), 7, 3); return 1f - s.HemDepth * (0.35f + 0.65f * n) * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(u * 37f))); }
                // Also covers a null Hem.
                default: return 1f;
            }
        }

        // The cloth rest shape in chest space: row 0 spans the neck, the last row hangs at the hem.
        public static Vector3[] RestShape(CapeSpec s, GearBody b)
        {
            // k is the body scale. Every offset below is written in units of k so the cape follows
            // body size.
            float k = b.K;
            float len = s.Len * b.NeckHeight;
            // Points are stored row-major: index = r·Cols + c, with row 0 at the neck.
            Vector3[] p = new Vector3[Cols * Rows];
            for (int c = 0; c < Cols; c++)
            {
                float uu = c / (float)(Cols - 1);
                // view is the distance from the centre line, 0 at c = 6 and 1 at c = 0 or c = 12.
                float view = Mathf.Abs(2f * uu - 1f), hemf = HemF(s, uu);
                // At the centre the top edge sits at −0.015k. At the outer columns it falls to
                // −0.07k.
                float topY = -0.015f * k - 0.055f * k * Mathf.Pow(view, 1.5f);     // top edge drops towards the sides
                // the nape sits close behind the neck, then sweeps back out over the shoulders.
                float topZ = -0.075f * k + 0.075f * k * view * view;
                for (int r = 0; r < Rows; r++)
                {
                    float vv = r / (float)(Rows - 1);
                    // The vv^0.75 exponent widens the sheet faster near the neck. Because x runs
                    // from −0.5 to +0.5 times this value, it acts as the full width. For example,
                    // WTop 0.36 and WBot 0.66 give 0.36k at row 0 and 0.66k at the hem.
                    float halfW = Mathf.Lerp(s.WTop, s.WBot, Mathf.Pow(vv, 0.75f)) * k;
                    float x = (uu - 0.5f) * halfW;
                    // the sheet hangs behind the back and flares outward towards the hem.
                    float z = -(0.13f * k + s.Flare * k * vv) + 0.05f * k * view * view * (1f - vv);
                    // Blends from the neck curve into the hanging sheet. vv·3.5 reaches 1 at vv ≈
                    // 0.286, so rows 0–4 blend and rows 5 onward use z outright.
                    float z0 = Mathf.Lerp(topZ, z, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(vv * 3.5f)));
                    // The hem row (vv = 1) ends len·hemf below the top edge, so HemF shortens
                    // whole columns in proportion.
                    float y = topY - vv * len * hemf;
                    p[r * Cols + c] = new Vector3(x, y, z0);
                }
            }
            // keep the sheet clear of the body's outer surface.
            if (b.HasSurf)
            {
                // The chest matrix is passed to every Reach probe. A NaN result is treated as "no
                // measurement", and that point is left unchanged.
                Matrix4x4 ic = b.Chest();
                // lift the top rows at the sides onto the shoulders.
                for (int c = 0; c < Cols; c++)
                {
                    float uu = c / (float)(Cols - 1);
                    float view = Mathf.Abs(2f * uu - 1f);
                    Vector3 h = p[c];
                    // With 13 columns this skips c = 5, 6 and 7 (view 0 or 1/6), so only the ten
                    // outer columns are lifted.
                    if (view > 0.25f)
                    {
                        // The probe goes up from the top-row point. A result above −0.01k is taken
                        // as shoulder height to rise to.
                        float dn = b.Reach(ic, h, Vector3.up, 0.035f * k, 0.98f);
                        if (float.IsNaN(dn) == false && dn > -0.01f * k)
                        {
                            // The top three rows rise by the same amount plus 0.012k clearance,
                            // scaled 1, 2/3 and 1/3. This tapers the lift into the sheet so no
                            // fold forms.
                            for (int rr = 0; rr < 3; rr++) { p[rr * Cols + c].y += (dn + 0.012f * k) * (1f - rr / 3f); }
                        }
                    }
                }
                for (int c = 0; c < Cols; c++)
                {
                    for (int r = 0; r < Rows; r++)
                    {
                        float vv = r / (float)(Rows - 1);
                        Vector3 q = p[r * Cols + c];
                        // push the point behind the body surface, with a small standoff that grows with the flare.
                        float dist = b.Reach(ic, new Vector3(q.x, q.y, 0f), Vector3.back, 0.04f * k, 0.98f);
                        if (float.IsNaN(dist) == false)
                        {
                            float zSurf = -dist;                       // outward (-z) distance past the body surface
                            // Min only moves points further back, never forward. The standoff
                            // grows down the sheet. For example, with Flare 0.12 at the hem it is
                            // (0.02 + 0.072)k = 0.092k behind the surface.
                            q.z = Mathf.Min(q.z, zSurf - (0.02f + s.Flare * vv * 0.6f) * k);
                            p[r * Cols + c] = q;
                        }
                    }
                }
            }
            return p;
        }

        public static void Design(GearDesign d, GearBody b, string id)
        {
            // An unknown id returns before anything is added to d, and d.Cape is left unset.
            CapeSpec s = Spec(id);
            if (s == null) { return; }
            d.Cape = s;
            float k = b.K;
            // The meshes below are built in chest-local units and placed by the chest matrix times
            // the "cape" tuning matrix.
            Matrix4x4 place = b.Chest() * FefGearTune.Get("cape");
            GearMesh m = new GearMesh();
            // a pair of clasp studs at the throat: one set with a cut gem, the other with a cabochon
            Vector3 cc = new Vector3(0f, -0.035f * k, 0.075f * k);
            // Runs for side = −1 and +1 only: one clasp each side of the centre, 0.03k out.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 c = cc + new Vector3(side * 0.03f * k, 0f, 0f);
                // Lathe profile: a flat base of radius 0.012k, a rim of 0.013k, then a low dome
                // 0.005k high, turned about +z with 14 segments.
                m.Lathe(c, Vector3.forward, new[] { new Vector2(0f, 0f), new Vector2(0.012f * k, 0f), new Vector2(0.013f * k, 0.003f * k), new Vector2(0.009f * k, 0.005f * k), new Vector2(0f, 0.005f * k) }, s.Clasp, 14);
                // The left stud gets a faceted gem and the right a cabochon. Both sit 0.005k
                // forward, on the dome's top.
                if (side < 0) { m.Gem(c + Vector3.forward * 0.005f * k, Vector3.forward, 0.006f * k, s.Gem, 8, 0.45f, 0.9f); } else { m.Cabochon(c + Vector3.forward * 0.005f * k, Vector3.forward, 0.005f * k, 0.005f * k, 0.003f * k, s.Gem, 10); }
            }
            // a fine chain swagging between the two clasps
            List<Vector3> swag = new List<Vector3>();
            // Eleven points from x = −0.03k to +0.03k. They sag by sin(π·ut), so the middle hangs
            // 0.012k lower, and sit 0.004k forward so the chain clears the stud bases.
            for (int si = 0; si <= 10; si++) { float ut = si / 10f; swag.Add(cc + new Vector3(Mathf.Lerp(-0.03f, 0.03f, ut) * k, -Mathf.Sin(ut * Mathf.PI) * 0.012f * k, 0.004f * k)); }
            m.Path(swag, _ => 0.0014f * k, s.Clasp, 5);
            for (int side = -1; side <= 1; side += 2)
            {
                // trim cords running from the clasps back over the shoulders
                m.Path(new[] { cc + new Vector3(side * 0.04f * k, 0f, 0f), cc + new Vector3(side * 0.075f * k, 0.01f * k, -0.04f * k), new Vector3(side * 0.13f * k, -0.07f * k, -0.03f * k) }, _ => 0.0025f * k, s.Trim, 5);
            }
            // Any other Collar value, including null, adds no collar.
            switch (s.Collar)
            {
                case "high":
                    // a high standing collar round the back of the neck, edged with a trim ring.
                    m.Shell(new Vector3(0f, -0.03f * k, -0.005f * k), Vector3.up, Vector3.right * 0.08f * k, Vector3.back * 0.075f * k, 0f, 0.11f * k, -0.35f, Mathf.PI + 0.35f, 0.004f * k, s.Cloth, Rows, 1.3f);
                    // The ring's radii (0.104k and 0.0975k) are 1.3 times the shell's 0.08k and
                    // 0.075k, matching the shell's last argument. Its height 0.08k is the shell's
                    // base −0.03k plus its 0.11k rise, so the ring edges the top rim.
                    m.Torus(new Vector3(0f, 0.08f * k, -0.005f * k), Vector3.right * 0.104f * k, Vector3.back * 0.0975f * k, 0.004f * k, s.Trim, 24, 5, -0.35f, Mathf.PI + 0.35f);
                    break;
                case "bat":
                    // a fan of leathery spines standing round the back of the neck
                    for (int side = 0; side < 7; side++)
                    {
                        float a = Mathf.Lerp(0.15f, Mathf.PI - 0.15f, side / 6f);
                        Vector3 rad = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a));
                        Vector3 at = new Vector3(0f, -0.02f * k, -0.01f * k) + rad * 0.075f * k;
                        // Spines grow from 0.07k at the sides to 0.11k at the back centre (a =
                        // π/2).
                        float len = (0.07f + 0.04f * Mathf.Sin(a)) * k;
                        // A quad 0.032k wide at the base tapering to 0.006k at the tip. The tip's
                        // second corner sits at 92% height, which slants the end.
                        List<Vector2> arm = new List<Vector2> { new Vector2(-0.016f * k, 0f), new Vector2(0.016f * k, 0f), new Vector2(0.003f * k, len), new Vector2(-0.003f * k, len * 0.92f) };
                        // The plate lies in the plane of the horizontal tangent and an up axis
                        // tilted outward by 0.35·rad, so each spine leans away from the neck.
                        m.Plate(arm, at, Vector3.Cross(Vector3.up, rad).normalized, (Vector3.up + rad * 0.35f).normalized, 0.003f * k, GearMat.Leather(new Color(0.09f, 0.07f, 0.08f)));
                    }
                    break;
                case "spider":
                    // four tapering legs per side curling from the back over the shoulders, and a dark body at the nape
                    for (int dir = -1; dir <= 1; dir += 2)
                    {
                        for (int l = 0; l < 4; l++)
                        {
                            // The offsets −0.045k, −0.015k, 0.015k and 0.045k spread the four legs
                            // front to back.
                            float off = (l - 1.5f) * 0.03f * k;
                            Vector3 s0 = new Vector3(dir * 0.07f * k, -0.03f * k, -0.05f * k + off);
                            // Five points per leg: start behind the shoulder, rise, arc forward
                            // over the shoulder, then drop at the front.
                            Vector3[] chain = { s0, s0 + new Vector3(dir * 0.05f * k, 0.06f * k, 0.01f * k), s0 + new Vector3(dir * 0.09f * k, 0.05f * k, 0.06f * k + off * 0.5f), s0 + new Vector3(dir * 0.1f * k, -0.03f * k, 0.12f * k + off), s0 + new Vector3(dir * 0.095f * k, -0.07f * k, 0.13f * k + off) };
                            // The radius tapers from 0.006k at the root to 0.0018k at the tip
                            // along the path's 0..1 parameter.
                            m.Path(chain, u => Mathf.Lerp(0.006f, 0.0018f, u) * k, GearMat.Metal_(new Color(0.06f, 0.06f, 0.07f), 0.7f), 6);
                        }
                    }
                    // A full ellipsoid, 0.14k behind the neck, forms the spider's body at the
                    // nape.
                    m.Ellipsoid(new Vector3(0f, -0.06f * k, -0.14f * k), Vector3.right * 0.035f * k, Vector3.up * 0.045f * k, Vector3.forward * 0.02f * k, GearMat.Metal_(new Color(0.06f, 0.06f, 0.07f), 0.7f), 12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, 2f * Mathf.PI);
                    break;
                case "mantle":
                    // a short shoulder mantle with a trim ring along its lower edge
                    m.Ellipsoid(new Vector3(0f, -0.03f * k, -0.01f * k), Vector3.right * 0.2f * k, Vector3.up * 0.085f * k, Vector3.forward * 0.15f * k, s.Cloth, 24, -0.9f, 0.6f, 6);
                    // The ring sits at the shell's lower latitude (−0.9 rad): the height is
                    // lowered by sin(0.9)·0.085k and the radii are the horizontal radii times
                    // cos(0.9). It is enlarged by 2%, so it lies just outside the shell's edge.
                    m.Torus(new Vector3(0f, -0.03f * k - Mathf.Sin(0.9f) * 0.085f * k, -0.01f * k), Vector3.right * 0.2f * k * Mathf.Cos(0.9f) * 1.02f, Vector3.forward * 0.15f * k * Mathf.Cos(0.9f) * 1.02f, 0.004f * k, s.Trim, 32, 5);
                    break;
            }
            // a lowered hood bunched behind the neck.
            if (s.HoodDown)
            {
                m.Ellipsoid(new Vector3(0f, -0.045f * k, -0.105f * k), Vector3.right * 0.075f * k, Vector3.up * 0.05f * k, Vector3.forward * 0.045f * k, s.Cloth, 16, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, 2f * Mathf.PI);
                // The sweep from −0.2 to π + 0.2 rad gives a roll over the back half of the neck,
                // overhanging the sides by 0.2 rad.
                m.Torus(new Vector3(0f, -0.01f * k, -0.03f * k), Vector3.right * 0.085f * k, Vector3.back * 0.07f * k, 0.016f * k, s.Cloth, 20, 8, -0.2f, 3.3415926535f);
            }
            // Clasps, collar and lowered hood go into one mesh on the "Spine2" bone.
            d.Add("Spine2", "cape", place, m);
            // the raised hood over the head
            if (s.HoodUp)
            {
                GearMesh h = new GearMesh();
                // fit the hood to the head model when it can be measured.
                Vector3 c0 = new Vector3(0f, 0.09f * k, 0f);
                float rx = 0.115f * k, ry = 0.14f * k, rz = 0.13f * k;
                Vector3 fc = new Vector3(0f, 0.09f * k, 0.018f * k);
                float frx = 0.09f * k, fry = 0.112f * k, frz = 0.102f * k;
                // When FitHead succeeds, the fitted centre and radii pass by ref. The hood is
                // raised 0.01k, moved 0.012k back, and made 1.25–1.3 times the head plus 0.01k
                // clearance.
                if (b.HasSurf && FefGearModels.FitHead(b, b.Head(), ref fc, ref frx, ref fry, ref frz)) { c0 = fc + new Vector3(0f, 0.01f * k, -0.012f * k); rx = frx * 1.3f + 0.01f * k; ry = fry * 1.25f + 0.01f * k; rz = frz * 1.3f + 0.01f * k; }
                // the face opening: the hood leaves this angle open at the front.
                float lean = 0.85f;
                // The longitude runs from π/2 + lean to 5π/2 − lean, leaving a gap of 2·lean ≈ 1.7
                // rad. Latitudes run from −1 rad up to the crown.
                h.Ellipsoid(c0, Vector3.right * rx, Vector3.up * ry, Vector3.forward * rz, s.Cloth, 20, -1f, Mathf.PI / 2f, 10, 1.5707963f + lean, 7.853981634f - lean);
                // A second layer at 93% of the outer radii gives the hood an inner surface.
                h.Ellipsoid(c0, Vector3.right * rx * 0.93f, Vector3.up * ry * 0.93f, Vector3.forward * rz * 0.93f, s.Cloth, 20, -1f, Mathf.PI / 2f, 10, 1.5707963f + lean, 7.853981634f - lean, true);
                List<Vector3> brim = new List<Vector3>();
                // The first pass walks Rows + 1 points up one edge of the opening, from latitude
                // −1 to the crown. The sign of cos(π/2 + lean) puts those edges at +z, the front.
                for (int bi = 0; bi <= Rows; bi++) { float va = Mathf.Lerp(-1f, Mathf.PI / 2f, bi / (float)Rows); brim.Add(c0 + new Vector3(Mathf.Cos(va) * Mathf.Cos(1.5707963f + lean) * rx, Mathf.Sin(va) * ry, Mathf.Cos(va) * Mathf.Sin(1.5707963f + lean) * rz)); }
                // The second pass walks back down the mirrored edge (x negated) from Rows − 1. The
                // crown point is not repeated, so with Rows 16 the brim has 33 points.
                for (int bj = Rows - 1; bj >= 0; bj--) { float va = Mathf.Lerp(-1f, Mathf.PI / 2f, bj / (float)Rows); brim.Add(c0 + new Vector3(-Mathf.Cos(va) * Mathf.Cos(1.5707963f + lean) * rx, Mathf.Sin(va) * ry, Mathf.Cos(va) * Mathf.Sin(1.5707963f + lean) * rz)); }
                h.Path(brim, _ => 0.005f * k, s.Trim, 6, false);
                if (s.PointedHood)
                {
                    // a long tapering point trailing back from the top of the hood
                    h.Path(new[] { c0 + new Vector3(0f, ry * 0.7f, -rz * 0.6f), c0 + new Vector3(0f, ry * 0.85f, -rz * 1.05f), c0 + new Vector3(0f, ry * 0.55f, -rz * 1.45f) }, u => Mathf.Lerp(0.05f, 0.003f, u) * k, s.Cloth, 10);
                }
                // Chosen by id rather than by a spec field, so only this cape gets the fin.
                if (s.Id == "CloakMantaRay")
                {
                    // a small fin on top of the hood.
                    h.Plate(new[] { new Vector2(0f, 0f), new Vector2(0.11f, 0f), new Vector2(0.02f, 0.045f) }.Scale(k), c0 + new Vector3(0f, ry * 0.92f, -rz * 0.2f), Vector3.back, Vector3.up, 0.006f * k, s.Cloth);
                }
                // The hood is placed by the head matrix and the "hood" tuning matrix, so it
                // follows the head rather than the chest.
                d.Add("Head", "hood", b.Head() * FefGearTune.Get("hood"), h);
            }
        }

        // The cloth sheet itself, double-sided, as its own submesh.
        public static void ShowCloth(CapeSpec s, GearBody b, GearMesh m)
        {
            // Positions stay in chest space until transformed here. Unlike Design, no "cape"
            // tuning matrix is applied.
            Vector3[] p = RestShape(s, b);
            Matrix4x4 place = b.Chest();
            int si = m.Sub(s.Cloth);
            // Each grid point gets two vertices, one per face, so the two sides can carry opposite
            // normals.
            int[] fr = new int[p.Length], bk = new int[p.Length];
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Cols; c++)
                {
                    int i = r * Cols + c;
                    Vector3 pos = place.MultiplyPoint3x4(p[i]);
                    // Central differences, clamped to one-sided differences at the edge columns.
                    // dv works the same way at the first and last rows.
                    Vector3 du = p[r * Cols + Mathf.Min(Cols - 1, c + 1)] - p[r * Cols + Mathf.Max(0, c - 1)];
                    Vector3 dv = p[Mathf.Min(Rows - 1, r + 1) * Cols + c] - p[Mathf.Max(0, r - 1) * Cols + c];
                    // The normal is computed in rest space, then rotated into place.
                    // MultiplyVector ignores translation.
                    Vector3 n = place.MultiplyVector(Vector3.Cross(dv, du)).normalized;
                    // UV u follows the column and UV v the row, so v = 0 is the neck row and v = 1
                    // the hem row.
                    fr[i] = m.Vert(pos, -n, new Vector2(c / (float)(Cols - 1), r / (float)(Rows - 1)));
                    bk[i] = m.Vert(pos, n, new Vector2(c / (float)(Cols - 1), r / (float)(Rows - 1)));
                }
            }
            for (int r = 0; r < Rows - 1; r++)
            {
                for (int c = 0; c < Cols - 1; c++)
                {
                    // a is the top-left corner of a cell, b2 its right neighbour, d2 the point
                    // below, and e below-right.
                    int a = r * Cols + c, b2 = a + 1, d2 = a + Cols, e = d2 + 1;
                    // The back-face triangles list the same corners in the opposite order, so they
                    // face the other way.
                    m.Tri(si, fr[a], fr[d2], fr[b2]); m.Tri(si, fr[b2], fr[d2], fr[e]);
                    m.Tri(si, bk[a], bk[b2], bk[d2]); m.Tri(si, bk[b2], bk[e], bk[d2]);
                }
            }
        }

        // ----- textures -----

        private static Texture2D Texture(string id)
        {
            // 128 × 256 texels: twice as tall as wide.
            Texture2D t = GearTex.New(128, 256, "cape_" + id);
            t.wrapMode = TextureWrapMode.Repeat;
            Color[] px = new Color[128 * 256];
            for (int v = 0; v < 256; v++)
            {
                for (int u = 0; u < 128; u++)
                {
                    // Samples at texel centres, so u and v never reach exactly 0 or 1.
                    float uu = (u + 0.5f) / 128f, vv = (v + 0.5f) / 256f;
                    Color col = Pattern(id, uu, vv);
                    // Every pattern is drawn opaque, whatever alpha the pattern colour had.
                    col.a = 1f;
                    px[v * 128 + u] = col;
                }
            }
            t.SetPixels(px);
            // Apply(true) also rebuilds the mipmaps from the new pixels.
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// A faint tile noise, minus 0.04 on alternate texels. The parity of the 128 × 256 texel
        /// indices gives a checkerboard that reads as a weave.
        /// </summary>
        private static float Weave(float u, float v) { return 0.93f + 0.07f * GearTex.Tile(u, v, 24f, 3) - 0.04f * (((int)(u * 128) + (int)(v * 256)) % 2); }

        // Procedural cloth pattern per cape id, u across the width and v down the sheet.
        private static Color Pattern(string id, float u, float v)
        {
            // Distance to the nearer side edge: 0 at u = 0 or 1, and 0.5 at the centre.
            float hem = Mathf.Min(u, 1f - u);
            // yoke = 1 − v falls to 0 at v = 1, the hem end of the sheet's UVs. Bands tested on
            // yoke therefore run along that bottom edge.
            float yoke = 1f - v;
            // One tile noise value is shared by several patterns below.
            float weave = GearTex.Tile(u, v, 6f, 11);
            switch (id)
            {
                case "CloakProtection":
                    {
                        // azure ground crossed by a faint silver lattice
                        Color azure = new Color(0.12f, 0.2f, 0.46f) * Weave(u, v);
                        // Repeat gives the fraction along each diagonal family: 6 cells across and
                        // 12 down. da and db measure distance from the line at fraction 0.5, and
                        // 0.025 sets the line width.
                        float da = Mathf.Abs(Mathf.Repeat(u * 6f + v * 12f, 1f) - 0.5f);
                        float db = Mathf.Abs(Mathf.Repeat(u * 6f - v * 12f, 1f) - 0.5f);
                        if (Mathf.Min(da, db) < 0.025f) { azure = Color.Lerp(azure, new Color(0.6f, 0.68f, 0.8f), 0.35f); }
                        // silver edging with a dark blue inner band.
                        if (hem < 0.04f || yoke < 0.035f) { return new Color(0.72f, 0.75f, 0.8f); }
                        // Tested after the silver edge, so this dark band is the strip just inside
                        // it: 0.04–0.055 from the sides and 0.035–0.05 from the bottom.
                        if (hem < 0.055f || yoke < 0.05f) { return new Color(0.08f, 0.12f, 0.3f); }
                        return azure;
                    }
                case "CloakDisplacement":
                    {
                        // violet-to-teal shimmer with bright diagonal streaks and a violet edging.
                        Color teal = new Color(0.1f, 0.48f, 0.52f), violet = new Color(0.36f, 0.16f, 0.52f);
                        Color g1 = Color.Lerp(violet, teal, Mathf.Clamp01(v * 0.8f + 0.2f * Mathf.Sin(u * 9f + v * 4f)));
                        float vein = Mathf.Sin((u * 1.6f + v) * 28f + Mathf.Sin(v * 9f) * 2f);
                        // The 12th power keeps only the sharp crests of the vein wave, giving thin
                        // bright streaks.
                        g1 = Color.Lerp(g1, new Color(0.75f, 0.95f, 1f), Mathf.Pow(Mathf.Max(0f, vein), 12f) * 0.55f);
                        g1 *= 0.9f + 0.1f * weave;
                        if (yoke < 0.03f || hem < 0.03f) { return new Color(0.55f, 0.4f, 0.8f); }
                        return g1;
                    }
                case "CloakBat":
                    {
                        // near-black membrane with darker radiating ribs and thin red veins.
                        Color r1 = new Color(0.1f, 0.08f, 0.09f) * (0.85f + 0.3f * weave);
                        // The horizontal offset is divided by v + 0.1, so lines of equal value fan
                        // out from the top centre like ribs.
                        float vein = (u - 0.5f) / Mathf.Max(0.05f, v + 0.1f);
                        // The ribs widen down the sheet, from 0.03 at v = 0 to 0.04 at v = 1.
                        if (Mathf.Abs(Mathf.Repeat(vein * 2.4f + 0.5f, 1f) - 0.5f) < 0.03f + 0.01f * v) { r1 = new Color(0.05f, 0.04f, 0.05f); }
                        // Red veins are kept off the top 15% of the sheet.
                        if (Mathf.Abs(Mathf.Sin(vein * 11f + v * 7f + weave * 3f)) < 0.05f && v > 0.15f) { r1 = Color.Lerp(r1, new Color(0.45f, 0.06f, 0.08f), 0.7f); }
                        return r1;
                    }
                case "CloakMantaRay":
                    {
                        // blue-grey with pale spots away from the darker centre ridge, and a pale band.
                        Color grey = new Color(0.32f, 0.4f, 0.47f) * (0.9f + 0.2f * weave);
                        float rib = Mathf.Abs(u - 0.5f);
                        if (rib < 0.06f) { grey *= 0.8f; }
                        // Spots sit on a 9 × 14 grid, and each column's rows are shifted by 0.37
                        // of a cell.
                        float mark = Mathf.Repeat(u * 9f, 1f) - 0.5f, my = Mathf.Repeat(v * 14f + Mathf.Floor(u * 9f) * 0.37f, 1f) - 0.5f;
                        // The spot radius is √0.06 ≈ 0.245 of a cell. Spots appear only more than
                        // 0.18 from the centre ridge.
                        if (rib > 0.18f && mark * mark + my * my < 0.06f) { grey = Color.Lerp(grey, new Color(0.9f, 0.93f, 0.95f), 0.8f); }
                        if (yoke < 0.04f) { return new Color(0.86f, 0.89f, 0.9f); }
                        return grey;
                    }
                case "CloakArachnida":
                    {
                        // black ground with a silver web and a red hourglass mark.
                        Color sable = new Color(0.05f, 0.05f, 0.06f) * (0.8f + 0.4f * Mathf.Abs(Mathf.Sin(u * 40f)));
                        // The web is centred at u = 0.5, v = 0.35 and stretched 1.2 across.
                        // sin(6θ) is zero every π/6, giving 12 spokes, and rad gives rings about
                        // 2π/45 apart.
                        float cx = (u - 0.5f) * 1.2f, cy = v - 0.35f; float rr = Mathf.Sqrt(cx * cx + cy * cy), ang = Mathf.Abs(Mathf.Sin(Mathf.Atan2(cy, cx) * 6f)), rad = Mathf.Abs(Mathf.Sin(rr * 45f + ang * 0.5f));
                        // The web is drawn only within radius 0.55 of its centre.
                        if (ang < 0.035f || rad < 0.06f) { if (rr < 0.55f) { sable = new Color(0.62f, 0.64f, 0.68f); } }
                        float hu = Mathf.Abs(u - 0.5f), hh = v - 0.2f;
                        // Half-width is 0.064 at hh = 0 and hh = 0.12 and narrows to 0.004 at hh =
                        // 0.06 (v = 0.26). Returning here puts the mark above the web.
                        if (hh > 0f && hh < 0.12f && hu < 0.06f * Mathf.Abs(hh - 0.06f) / 0.06f + 0.004f) { return new Color(0.8f, 0.05f, 0.05f); }   // red hourglass
                        return sable;
                    }
                case "MantleSpellResistance":
                    {
                        // purple ground; the border band carries a row of gold glyphs between gold edge lines.
                        Color purple = new Color(0.28f, 0.1f, 0.38f) * Weave(u, v);
                        // Anything outside the bottom band (yoke < 0.14) and the side bands (hem <
                        // 0.07) returns the plain ground.
                        if (yoke >= 0.14f && hem >= 0.07f) { return purple; }
                        purple = new Color(0.18f, 0.06f, 0.26f);                                                      // border band
                        // Where bands overlap, the bottom band wins. It holds 20 glyph cells
                        // across, and each side band holds 10 down.
                        float strip = yoke < 0.14f ? u * 20f : v * 10f;                                              // position along the band
                        float depth = yoke < 0.14f ? yoke / 0.14f : hem / 0.07f;                                     // position across the band
                        // floor(strip)·7 mod 5 picks one of five glyphs per cell. Cells 0–4 get
                        // shapes 0, 2, 4, 1 and 3, and the cycle repeats every five cells.
                        float g = Mathf.Repeat(strip, 1f); int k3 = Mathf.FloorToInt(strip) * 7 % 5;
                        // The five shapes are a bar across the band, a bar along it, the two
                        // diagonals, and a ring of radius 0.3 in cell units.
                        bool field = (k3 == 0 && Mathf.Abs(g - 0.5f) < 0.08f) || (k3 == 1 && Mathf.Abs(depth - 0.5f) < 0.08f) || (k3 == 2 && Mathf.Abs(g - depth) < 0.1f) || (k3 == 3 && Mathf.Abs(g + depth - 1f) < 0.1f) || (k3 == 4 && Mathf.Abs(Mathf.Sqrt((g - 0.5f) * (g - 0.5f) + (depth - 0.5f) * (depth - 0.5f)) - 0.3f) < 0.07f);
                        if (field && depth > 0.15f && depth < 0.85f) { purple = new Color(0.95f, 0.75f, 0.3f); }
                        // Tested after the glyph, so the edge lines at the band's inner and outer
                        // 8–10% override it.
                        if (depth < 0.1f || depth > 0.92f) { return new Color(0.86f, 0.66f, 0.24f); }                 // gold edge lines
                        return purple;
                    }
                case "RobeArchmagi":
                    {
                        // midnight blue with scattered sparkles and a gold border.
                        Color n1 = new Color(0.06f, 0.08f, 0.22f) * (0.85f + 0.3f * weave);
                        // One hash per cell of a 64 × 128 grid. Only the highest values become
                        // stars: above 0.985 white, above 0.97 a blue tint.
                        float star = GearTex.Hash((int)(u * 64), (int)(v * 128), 21);
                        if (star > 0.985f) { n1 = new Color(1, 0.98f, 0.85f); } else if (star > 0.97f) { n1 = Color.Lerp(n1, new Color(0.7f, 0.75f, 1f), 0.6f); }
                        // The sine term varies the gold by ±10% in fine diagonal stripes.
                        if (yoke < 0.08f || hem < 0.045f) { return new Color(0.82f, 0.62f, 0.22f) * (0.9f + 0.1f * Mathf.Sin((u + v) * 120f)); }   // gold border band
                        if (yoke < 0.095f || hem < 0.055f) { return new Color(0.04f, 0.05f, 0.14f); }                  // dark line inside the border
                        return n1;
                    }
                case "RobeStars":
                    {
                        // deep night-blue ground with scattered stars, a crescent moon and a silver edging.
                        Color ground = Color.Lerp(new Color(0.03f, 0.04f, 0.13f), new Color(0.08f, 0.05f, 0.2f), v) * (0.9f + 0.2f * weave);
                        float star = GearTex.Hash((int)(u * 48), (int)(v * 96), 77);
                        float sx = Mathf.Repeat(u * 48f, 1f) - 0.5f, sy = Mathf.Repeat(v * 96f, 1f) - 0.5f;
                        // Stars fall on a 48 × 96 cell grid. High hashes get a white dot of radius
                        // ≈ 0.245 of a cell, and the next band a smaller blue dot of radius ≈
                        // 0.14.
                        if (star > 0.94f && sx * sx + sy * sy < 0.06f) { ground = new Color(0.95f, 0.96f, 1f); } else if (star > 0.9f && sx * sx + sy * sy < 0.02f) { ground = new Color(0.7f, 0.75f, 0.95f); }
                        float cdx = (u - 0.5f) * 1.2f, cdy = v - 0.28f;
                        float disc = Mathf.Sqrt(cdx * cdx + cdy * cdy), disc2 = Mathf.Sqrt((cdx - 0.04f) * (cdx - 0.04f) + cdy * cdy);
                        // A disc of radius 0.1 at u = 0.5, v = 0.28, minus a disc of radius 0.085
                        // shifted 0.04 to the right, leaves a crescent lit on its left.
                        if (disc < 0.1f && disc2 > 0.085f) { ground = new Color(0.86f, 0.88f, 0.94f); }                                     // crescent moon
                        if (yoke < 0.05f || hem < 0.035f) { return new Color(0.72f, 0.75f, 0.82f); }                  // silver edging
                        return ground;
                    }
                case "RobeEyes":
                    {
                        // brown ground with an offset grid of eyes and amber borders.
                        Color tan = new Color(0.3f, 0.22f, 0.16f) * Weave(u, v);
                        // eyes on a grid, every other column shifted by half a cell
                        float gu = u * 7f, gv = v * 12f + (Mathf.Floor(u * 7f) % 2f) * 0.5f;
                        float fu = Mathf.Repeat(gu, 1f) - 0.5f, fv = Mathf.Repeat(gv, 1f) - 0.5f;
                        // e < 1 is an ellipse with half-width 0.4 and half-height ≈ 0.21 of a
                        // cell.
                        float e = (fu * fu) / 0.16f + (fv * fv) / 0.045f;
                        if (e < 1f) { tan = new Color(0.92f, 0.88f, 0.78f); }                                                                 // white of the eye
                        // Later tests overwrite earlier ones, so the iris (radius ≈ 0.134) and
                        // then the pupil (≈ 0.071) are drawn over the white.
                        if (fu * fu + fv * fv < 0.018f) { tan = new Color(0.75f, 0.55f, 0.15f); }                                          // topaz iris
                        if (fu * fu + fv * fv < 0.005f) { tan = new Color(0.05f, 0.04f, 0.03f); }                                            // pupil
                        // The ring 1 < e < 1.35 outlines the eye just outside the white.
                        if (e > 1f && e < 1.35f) { tan = new Color(0.12f, 0.08f, 0.06f); }                                                   // dark outline
                        if (yoke < 0.04f || hem < 0.03f) { return new Color(0.6f, 0.42f, 0.18f); }                                     // amber borders
                        return tan;
                    }
                default:
                    {
                        // worn forest green
                        float nap = GearTex.Tile(u, v, 10f, 31) * 0.6f + GearTex.Tile(u, v, 22f, 32) * 0.4f; Color fc = Color.Lerp(new Color(0.3f, 0.38f, 0.28f), new Color(0.45f, 0.52f, 0.36f), Mathf.SmoothStep(0.35f, 0.65f, nap)); if (nap < 0.32f) { fc = new Color(0.22f, 0.29f, 0.2f); }   // mottled grain
                        if (hem < 0.035f || yoke < 0.03f) { return new Color(0.17f, 0.25f, 0.15f); }
                        return fc;
                    }
            }
        }
    }
}
