/*
 * Procedurally models the held items, pouch, ioun stones, quivers and wings, and places them on a
 * body. Show is the preview path: it fills a GearMesh with the builder for the slot, moves the
 * result so its bounds centre is at the origin, and turns it for an icon or an upright view.
 * HeldRaw returns held geometry unchanged. Wands take two passes: HeldItemCore draws a base shaft,
 * then WandDress adds a grip and a head from a hash of the id. The ...On methods measure the body
 * with GearBody.Reach when it has a surface and otherwise use fixed offsets scaled by K; they pass
 * each mesh to GearDesign with a bone name and a FefGearTune matrix. The static flags s_icon and
 * s_wingTex are shared by every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static class FefGearItems
    {
        /// <summary>
        /// String ids of the pouch and wings items. Show does not read these; it picks the builder
        /// from the GearSlot it is given.
        /// </summary>
        public const string Pouch = "BagOfHolding";
        public const string Wings = "WingsFlying";

        /// <summary>
        /// Show and HeldRaw set this before a held item is built. Only the staff cases of
        /// HeldItemCore read it: when true they use a shaft 45% of full length, so 1.5 becomes
        /// 0.675. It is static, so builds running at the same time would see each other's value.
        /// </summary>
        private static bool s_icon;
        /// <summary>
        /// Turns true the first time WingMat runs. After that the feather texture and its bump map
        /// are not registered again.
        /// </summary>
        private static bool s_wingTex;
        /// <summary>
        /// Wraps an RGB triple into a wood material. Each call creates a new GearMat.
        /// </summary>
        private static GearMat Wood(float r, float g, float b) => GearMat.Wood(new Color(r, g, b));
        /// <summary>
        /// Ids handled by the held slot. Each has a case in HeldItemCore and, for wands, a named
        /// head in WandHead.
        /// </summary>
        public static readonly string[] Held = {
            "WandFireballs", "WandLightningBolts", "WandParalysis", "WandBinding", "WandWarMage",
            "WandFear", "WandPolymorph", "WandWeb", "WandWonder", "WandSecrets", "WandMagicDetection",
            "WandEnemyDetection",
            "StaffFire", "StaffFrost", "StaffHealing", "StaffThunderLightning", "StaffWoodlands", "StaffStriking",
            "HornBlasting", "Driftglobe", "PipesHaunting",
            "AmuletPlanes",
            "ElementalGemAir", "ElementalGemEarth", "ElementalGemFire", "ElementalGemWater"
        };

        /// <summary>
        /// Ioun ids. IounStone draws any id missing from its switch as the green Regeneration
        /// stone.
        /// </summary>
        public static readonly string[] Ioun = {
            "IounAgility", "IounFortitude", "IounInsight", "IounIntellect", "IounLeadership",
            "IounStrength", "IounProtection", "IounRegeneration"
        };

        public static readonly string[] Quivers = { "EfficientQuiver", "QuiverEhlonna" };

        /// <summary>
        /// Shared static materials, built once and reused by every mesh that names them.
        /// </summary>
        static readonly GearMat Brass = GearMat.Metal_(new Color(0.78f, 0.6f, 0.3f), 0.65f);
        static readonly GearMat Gold = GearMat.Metal_(GearMat.Gold, 0.65f);
        static readonly GearMat Silver = GearMat.Metal_(GearMat.Silver, 0.8f);
        static readonly GearMat Iron = GearMat.Metal_(new Color(0.35f, 0.35f, 0.37f), 0.5f);
        static readonly GearMat Bone = new GearMat(new Color(0.9f, 0.86f, 0.74f), rough: 0.45f);

        /// <summary>
        /// Builds a held item at full size in its own modelling frame, with no recentering or
        /// turning. It clears s_icon first so staffs get their full shaft length.
        /// </summary>
        public static GearMesh HeldRaw(string id)
        {
            var m = new GearMesh();
            s_icon = false;
            HeldItem(m, id);
            return m;
        }
        /// <summary>
        /// Builds a preview mesh for one item. The slot picks the builder: the pouch, ioun stone
        /// and quiver at scale 1, and the wings as an open pair. The result is then copied into a
        /// fresh mesh under a single matrix that moves its bounds centre to the origin and rotates
        /// it, so each preview pivots about its middle.
        /// </summary>
        public static GearMesh Show(string id, GearSlot slot, bool forIcon)
        {
            var m = new GearMesh();
            // Set before the switch because HeldItemCore reads it deep inside the staff cases. In
            // the held case the finally block resets it to false even when building throws.
            s_icon = forIcon;
            switch (slot)
            {
                case GearSlot.Held:
                    try { HeldItem(m, id); } finally { s_icon = false; }
                    break;
                case GearSlot.Pouch:
                    PouchMesh(m, 1f);
                    break;
                case GearSlot.Ioun:
                    IounStone(m, id, 1f);
                    break;
                case GearSlot.Quiver:
                    QuiverMesh(m, id, 1f);
                    break;
                case GearSlot.Wings:
                    // Sides -1 and +1. Each wing is rooted 0.03 to its side of the centre,
                    // mirrored by WingMesh, and drawn fully open.
                    for (int s = -1; s <= 1; s += 2) WingMesh(m, s, 1f, new Vector3(s * 0.03f, 0, 0));
                    break;
            }
            // A held id with no model leaves the mesh empty, and it is returned without bounds or
            // rotation.
            if (m.Empty) return m;
            var a = new GearMesh();
            Bounds b = m.Bounds();
            // Items shown standing up: the pouch, ioun and wings slots, plus the compact held
            // pieces (globe, elemental gems, amulet, necklace, pipes). Long items such as wands,
            // staffs and the horn fail this test and are laid over.
            bool vert = slot == GearSlot.Pouch || slot == GearSlot.Ioun || slot == GearSlot.Wings
                || id == "Driftglobe" || id == "ElementalGemWater" || id == "ElementalGemAir"
                || id == "ElementalGemEarth" || id == "ElementalGemFire"
                || id == "AmuletPlanes" || id == "NecklaceFireballs" || id == "PipesHaunting";
            // Four rotations. For an icon, upright items get a 12° tilt and a -20° turn. Long
            // items are yawed 30° and then rolled -42°, because the right-hand factor applies
            // first, so the shaft runs across the icon diagonally. Outside icons, wings pitch -90°
            // about X and other upright items stay as built. Long items roll -90° about Z, which
            // sends the +Y shaft along +X: (0,1,0) becomes (1,0,0).
            Quaternion q = forIcon
                ? (vert ? Quaternion.Euler(12, -20, 0) : Quaternion.Euler(0, 0, -42) * Quaternion.Euler(0, 30, 0))
                : (vert ? (slot == GearSlot.Wings ? Quaternion.Euler(-90, 0, 0) : Quaternion.identity)
                        : Quaternion.Euler(0, 0, -90));
            // The product applies right to left. Each vertex is first shifted by -centre and then
            // rotated, so the turn happens about the bounds centre. Push before the copy and Pop
            // after it keep this matrix to this copy only.
            a.Push(Matrix4x4.Rotate(q) * Matrix4x4.Translate(-b.center));
            FefGearModels.Copy(m, a);
            a.Pop();
            return a;
        }

        /// <summary>
        /// Draws a glowing ball at y0+0.008 with three bolts rising from it, 2.0944 rad (about
        /// 2π/3) apart and offset by 0.4 rad. Each bolt is a five-point zigzag up to y0+0.074: out
        /// along dirv, kinked sideways along perp, out again, then back in. Both the lightning
        /// wand's shaft top and its dressed head use it.
        /// </summary>
        private static void LightningHead(GearMesh m, float y0)
        {
            var glow = GearMat.Shine(new Color(0.25f, 0.5f, 1f), 1.6f);
            var core = GearMat.Shine(new Color(1f, 0.9f, 0.2f), 2f);
            m.Ball(new Vector3(0, y0 + 0.008f, 0), 0.0125f, glow, 12);
            for (int a = 0; a < 3; a++)
            {
                float ang = a * 2.0944f + 0.4f;
                var dirv = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                var perp = new Vector3(-dirv.z, 0, dirv.x);
                var path = new[]
                {
                    new Vector3(0, y0 + 0.008f, 0),
                    dirv * 0.016f + Vector3.up * (y0 + 0.026f),
                    dirv * 0.006f + perp * 0.008f + Vector3.up * (y0 + 0.040f),
                    dirv * 0.022f + Vector3.up * (y0 + 0.056f),
                    dirv * 0.014f + Vector3.up * (y0 + 0.074f)
                };
                // Each path is drawn twice. A wider blue sheath tapers from 0.0055 to 0.0012, and
                // a thinner yellow core tapers from 0.0028 to 0.0006 along the same points, so the
                // core lies inside the sheath.
                m.Path(path, (u) => Mathf.Lerp(0.0055f, 0.0012f, u), glow, 6);
                m.Path(path, (u) => Mathf.Lerp(0.0028f, 0.0006f, u), core, 5);
            }
        }

        /// <summary>
        /// Vertical tube from the origin up to height len, radius r0 at the base and r1 at the top.
        /// Each wand and most staffs start from one.
        /// </summary>
        private static void Shaft(GearMesh m, float len, float r0, float r1, GearMat mat, int seg = 10)
            => m.Tube(Vector3.zero, Vector3.up * len, r0, r1, mat, seg, true);

        /// <summary>
        /// Scales by 1.6 about the point (0,L,0): move that point to the origin, scale, then move
        /// it back. Anything at height L stays put, so the enlarged head stays seated on the shaft
        /// top. A point 0.1 above L ends 0.16 above it, and one 0.16 below ends 0.256 below. Each
        /// staff pushes this before drawing its head and pops it after.
        /// </summary>
        private static Matrix4x4 StaffHead(float L)
        {
            return Matrix4x4.Translate(new Vector3(0, L, 0))
                * Matrix4x4.Scale(Vector3.one * 1.6f)
                * Matrix4x4.Translate(new Vector3(0, -L, 0));
        }

        /// <summary>
        /// FefPotionModels.WandModel is tried first; when it returns true it has built the item and
        /// nothing else runs. Staffs are built inside a 1.35 scale on X and Z only, which thickens
        /// them without changing their length. Other ids go to HeldItemCore. Wand ids that produced
        /// geometry are then passed to WandDress, which measures that geometry.
        /// </summary>
        private static void HeldItem(GearMesh m, string id)
        {
            if (FefPotionModels.WandModel(m, id)) return;
            if (id.StartsWith("Staff"))
            {
                m.Push(Matrix4x4.Scale(new Vector3(1.35f, 1f, 1.35f)));
                HeldItemCore(m, id);
                m.Pop();
            }
            else
            {
                HeldItemCore(m, id);
                if (id.StartsWith("Wand") && !m.Empty) WandDress(m, id);
            }
        }

        /// <summary>
        /// Adds grip, ornaments and a head over the shaft HeldItemCore drew. From that shaft it
        /// reads only the height of its topmost point, and sets headY 0.045 below it: if the base
        /// model reaches y = 0.36, the head is built at 0.315. Everything below the hash varies by
        /// id, and the example value h = 123456 is traced through the choices.
        /// </summary>
        private static void WandDress(GearMesh m, string id)
        {
            Bounds b = m.Bounds();
            float tip = b.max.y;
            // Each wand gets its own seed, a hash of its id, for ornament counts and
            // gem hue; the named wands below override the materials.
            int h = 17; foreach (char ch in id) h = unchecked(h * 31 + ch);
            // Clearing the sign bit keeps h non-negative, so every % and >> below gives a
            // non-negative result. For h = 123456, seed = 456/1000 = 0.456.
            h &= 0x7fffffff;
            // A seed in [0, 0.999]. It sets the hue of the gem and cord and the wood tone.
            float seed = (h % 1000) / 1000f;
            var gem = GearMat.Shine(Color.HSVToRGB(seed, 0.6f, 1f), 1.1f);
            var gemCab = GearMat.Gem(Color.HSVToRGB(seed, 0.7f, 0.95f), 0.9f);
            var cord = GearMat.Leather(Color.HSVToRGB(seed, 0.5f, 0.28f));
            // Even hashes get brass fittings and odd ones get steel; 123456 is even, so brass.
            var metal = (h & 1) == 0 ? Brass : GearMat.Metal_(GearMat.Steel, 0.65f);
            // Wood runs from (0.25, 0.14, 0.1) at seed 0 toward (0.5, 0.3, 0.1). Seed 0.456 gives
            // about (0.364, 0.213, 0.1).
            var wood = Wood(Mathf.Lerp(0.25f, 0.5f, seed), Mathf.Lerp(0.14f, 0.3f, seed), 0.1f);
            // Five named wands replace the hashed wood, metal and cord with the same colours
            // HeldItemCore uses for their shafts. The gem colours stay hashed for every wand.
            switch (id)
            {
                case "WandFireballs": wood = Wood(0.22f, 0.12f, 0.07f); metal = Brass; cord = GearMat.Leather(new Color(0.3f, 0.12f, 0.08f)); break;
                case "WandLightningBolts": wood = Wood(0.78f, 0.72f, 0.6f); metal = Silver; cord = GearMat.Leather(new Color(0.55f, 0.6f, 0.7f)); break;
                case "WandParalysis": wood = Bone; metal = Bone; cord = GearMat.Leather(new Color(0.15f, 0.3f, 0.16f)); break;
                case "WandBinding": wood = Wood(0.07f, 0.06f, 0.07f); metal = Silver; cord = GearMat.Leather(new Color(0.2f, 0.1f, 0.3f)); break;
                case "WandWarMage": wood = Wood(0.45f, 0.3f, 0.18f); metal = GearMat.Metal_(GearMat.Steel, 0.65f); cord = GearMat.Leather(new Color(0.18f, 0.12f, 0.08f)); break;
            }
            // Leather strap at the grip, collar rings, pommel ball and cap ring.
            m.Tube(new Vector3(0, -0.012f, 0), new Vector3(0, 0.100f, 0), 0.0215f, 0.0185f, cord, 14, true);
            // Full ellipsoid (latitudes -π/2 to π/2) centred mid-grip. It swells to radius 0.0255,
            // just past the strap's 0.0215.
            m.Ellipsoid(new Vector3(0, 0.045f, 0), Vector3.right * 0.0255f, Vector3.up * 0.050f, Vector3.forward * 0.0255f, cord, 16, -Mathf.PI / 2, Mathf.PI / 2);
            // For h = 123456, h >> 9 = 241 and 241 % 4 = 1, so there are three rings, at y =
            // 0.008, 0.030 and 0.052.
            for (int i = 0; i < 2 + (h >> 9) % 4; i++)                        // collar rings: 2–5 per wand
                m.Torus(new Vector3(0, 0.008f + i * 0.022f, 0), Vector3.up, 0.0255f, 0.0024f, metal, 16, 4);
            // Pommel ball under the grip, plus a cap ring where the grip meets it.
            m.Ball(new Vector3(0, -0.022f, 0), 0.031f, metal, 14);
            m.Torus(new Vector3(0, -0.004f, 0), Vector3.up, 0.0235f, 0.004f, metal, 16, 5);
            // The Polymorph wand ends in a horn point instead of a pommel gem.
            bool horn = id == "WandPolymorph";
            // Polymorph gets a tapered metal point under the pommel; every other wand gets a
            // downward gem there. The cord and tassel below are also skipped when horn is true.
            if (horn)
                m.Tube(new Vector3(0, -0.05f, 0), new Vector3(0, -0.075f, 0), 0.016f, 0.004f, metal, 12, true);
            else
                m.Gem(new Vector3(0, -0.05f, 0), Vector3.down, 0.012f, gemCab, 8, 0.9f, 1f, 0.5f, 1.4f);
            // Spiral inlay wound six times around the grip.
            {
                // 41 samples with u from 0 to 1 and phase going 6 full turns, rising from 0.002 to
                // 0.097. The radius of 0.0225 sits just outside the strap's base radius of 0.0215.
                var helix = new List<Vector3>();
                for (int i = 0; i <= 40; i++)
                {
                    float u = i / 40f, ph = u * Mathf.PI * 2 * 6;
                    helix.Add(new Vector3(Mathf.Cos(ph) * 0.0225f, 0.002f + u * 0.095f, Mathf.Sin(ph) * 0.0225f));
                }
                m.Path(helix, (u) => 0.0022f, metal, 5, true);
            }
            if (!horn)
                m.Path(new[] { new Vector3(0, -0.045f, 0.010f), new Vector3(0.004f, -0.07f, 0.014f), new Vector3(0.002f, -0.09f, 0.012f) },
                    (u) => Mathf.Lerp(0.003f, 0.0022f, u), cord, 5, true);
            // Five strands fan out from the cord end at (0.002, -0.09, 0.012). Their ends are
            // spaced 0.004 apart from -0.008 to +0.008 in X, and odd strands are pushed 0.003
            // further in Z.
            if (!horn)
                for (int i = 0; i < 5; i++)       // tassel on the gem stick
                    m.Tube(new Vector3(0.002f, -0.09f, 0.012f), new Vector3(0.002f + (i - 2) * 0.004f, -0.13f, 0.012f + (i % 2) * 0.003f), 0.0017f, 0.001f, gem, 4, true);
            // Tapered hilt above the grip, then the wooden shaft up to the head.
            float headY = tip - 0.045f;
            // The metal hilt narrows from 0.0215 to 0.0165 between y 0.100 and 0.138. The wooden
            // shaft starts at that same 0.0165 and tapers to 0.0105 at headY, so the outline has
            // no step.
            m.Tube(new Vector3(0, 0.100f, 0), new Vector3(0, 0.138f, 0), 0.0215f, 0.0165f, metal, 14, true);
            m.Tube(new Vector3(0, 0.138f, 0), new Vector3(0, headY, 0), 0.0165f, 0.0105f, wood, 14, true);
            // Spiral inlay between the collars and the head.
            {
                var helix = new List<Vector3>();
                for (int i = 0; i <= 48; i++)
                {
                    // Phase u·9π gives 4.5 turns. The radius goes from 0.0172 to 0.0112, about
                    // 0.0007 outside the wood's 0.0165 to 0.0105, so the spiral rides on the
                    // shaft.
                    float u = i / 48f, ph = u * Mathf.PI * 9;
                    float y = Mathf.Lerp(0.14f, headY, u), r = Mathf.Lerp(0.0172f, 0.0112f, u);
                    helix.Add(new Vector3(Mathf.Cos(ph) * r, y, Mathf.Sin(ph) * r));
                }
                // Bit value 4 of h decides. 123456 has that bit clear, so its wand gets no shaft
                // spiral.
                if ((h & 4) != 0)
                    m.Path(helix, (u) => 0.0022f, metal, 5, false);          // only on some wands
            }
            // Knots along the shaft.
            {
                // For h = 123456, h >> 3 = 15432 and 15432 % 4 = 0, so there are no knots. With
                // two or three knots the first and last sit at the ends of the range 0.17 to
                // headY-0.02 and any middle one halfway; a single knot sits 40% up.
                int knots = (h >> 3) % 4;                              // 0–3 knots, ball radius varies
                for (int i = 0; i < knots; i++)
                {
                    float knY = Mathf.Lerp(0.17f, headY - 0.02f, knots == 1 ? 0.4f : i / (knots - 1f));
                    // The radius shrinks from 0.0165 to 0.0125 as i/2 goes from 0 to 1. It is then
                    // scaled by 1, 1.15 or 1.3 from (h >> 7) % 3; for 123456, 964 % 3 = 1, giving
                    // 1.15.
                    m.Ball(new Vector3(0, knY, 0),
                        Mathf.Lerp(0.0165f, 0.0125f, i / 2f) * (1f + 0.15f * ((h >> 7) % 3)),
                        wood, 8);
                }
            }
            // Glowing band somewhere along the shaft.
            float banY = Mathf.Lerp(0.16f, headY - 0.02f, 0.25f + 0.5f * ((h >> 5) % 100) / 100f);
            // The band's position is 0.25 + 0.5·((h >> 5) % 100)/100 of the range 0.16 to
            // headY-0.02, so it always lands between 25% and 75% of it. For 123456, 3858 % 100 =
            // 58, which puts it 54% up. Its radius is the midpoint of 0.0132 and 0.0099, about
            // 0.01155.
            m.Torus(new Vector3(0, banY, 0), Vector3.up, Mathf.Lerp(0.0132f, 0.0099f, 0.5f), 0.0019f, gem, 14, 4);
            // From here the frame sits at headY and is scaled 2.5, so the socket and WandHead draw
            // in small local units. WandHead's centre o = (0, 0.045, 0) lands 0.1125 above headY.
            // The Pop below has to come before the unscaled default head.
            m.Push(new Vector3(0, headY, 0), Quaternion.identity, Vector3.one * 2.5f);
            // Socket collar for the head.
            {
                m.Tube(new Vector3(0, -0.006f, 0), new Vector3(0, 0.012f, 0), 0.0068f, 0.0052f, metal, 12, true);
                m.Torus(new Vector3(0, 0.012f, 0), Vector3.up, 0.0056f, 0.0016f, metal, 12, 4);
            }
            // Passes sleeveTop 0. WandHead returns true for each of the twelve wand ids in its
            // switch.
            bool named = WandHead(m, id, 0, metal);
            m.Pop();
            // A named head replaces the default, so the tines, crown gem and side ornaments below
            // are drawn only for wand ids WandHead has no case for.
            if (named) return;
            // Default head: three to five tines rising from the shaft.
            int tb = 3 + (int)(h % 3);
            // There are 3 + h % 3 tines; for 123456, h % 3 = 0, giving three tines 120° apart.
            // Each tine leaves the shaft 0.009 out, swings to 0.023 out at 0.022 up, and closes
            // over the axis 0.072 up, thinning from 0.0034 to 0.0008.
            for (int i = 0; i < tb; i++)
            {
                float da = Mathf.PI * 2 * i / tb;
                var dr = new Vector3(Mathf.Cos(da), 0, Mathf.Sin(da));
                var base0 = new Vector3(0, headY - 0.005f, 0) + dr * 0.009f;
                m.Path(new[] {
                    base0,
                    base0 + dr * 0.014f + Vector3.up * 0.022f,
                    base0 + dr * 0.008f + Vector3.up * 0.050f,
                    base0 + Vector3.up * 0.072f
                }, (u) => Mathf.Lerp(0.0034f, 0.0008f, u), metal, 6);
            }
            // Crowning gem with a glowing core, then side gems or floating beads.
            float topY = headY + 0.036f;
            // The crown gem sits 0.036 above headY with 8 + h % 5 facets. For 123456 that is 8 + 1
            // = 9, and a glowing ball sits inside it.
            m.Gem(new Vector3(0, topY, 0), Vector3.up, 0.021f, gemCab, 8 + h % 5, 1f, 1.2f, 0.4f, 1.7f);
            m.Ball(new Vector3(0, topY + 0.002f, 0), 0.0085f, gem, 8);
            // Bit value 2 of h picks two gems tilted out to the sides. Otherwise three beads rise
            // on a small spiral, 2.09 rad (about 120°) and 0.0032 of height apart. 123456 has the
            // bit clear, so it gets beads.
            if ((h & 2) != 0)
            {
                for (int i = 0; i < 2; i++)
                {
                    float sg = i == 0 ? -1f : 1f;
                    m.Gem(new Vector3(sg * 0.022f, headY + 0.01f, 0), new Vector3(sg * 0.6f, 1f, 0).normalized,
                        0.009f, gemCab, 6, 0.9f, 1f, 0.5f, 1.8f);
                }
            }
            else
                for (int i = 0; i < 3; i++)
                    m.Ball(new Vector3(0, headY + 0.075f, 0) + new Vector3(Mathf.Cos(i * 2.09f), 0.2f * i, Mathf.Sin(i * 2.09f)) * 0.016f, 0.0045f, gem, 6);

        }

        // Heads of the named wands, drawn in the head's local frame. Returns false
        // for any other id.
        private static bool WandHead(GearMesh m, string id, float sleeveTop, GearMat metal)
        {
            // Shared centre for the skull, web, burst, lens and eye heads, 0.045 above the socket.
            // The Fireballs, Lightning, Paralysis, Binding and WarMage heads use fixed heights
            // from the socket instead.
            var o = new Vector3(0, sleeveTop + 0.045f, 0);
            switch (id)
            {
                case "WandFear":
                {
                    var bone = new GearMat(new Color(0.92f, 0.9f, 0.82f), rough: 0.6f);
                    var eye = new GearMat(new Color(0.03f, 0.02f, 0.04f), rough: 0.9f);
                    // The skull is stacked from three bone ellipsoids: a cranium, a narrower cheek
                    // piece 0.016 lower and a flat jaw 0.033 lower, each pushed slightly forward.
                    m.Ellipsoid(o + new Vector3(0, 0.006f, 0), Vector3.right * 0.026f, Vector3.up * 0.030f, Vector3.forward * 0.031f, bone, 20, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Ellipsoid(o + new Vector3(0, -0.016f, 0.005f), Vector3.right * 0.019f, Vector3.up * 0.017f, Vector3.forward * 0.024f, bone, 16, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Ellipsoid(o + new Vector3(0, -0.033f, 0.004f), Vector3.right * 0.016f, Vector3.up * 0.0085f, Vector3.forward * 0.020f, bone, 14, -Mathf.PI / 2, Mathf.PI / 2);
                    // Eye sockets and violet pupils are placed on both Z faces (z = ±1), so the
                    // skull shows a face from front and back. The nose holes and teeth below
                    // repeat the same mirror.
                    foreach (float s in new[] { -1f, 1f })
                        foreach (float z in new[] { -1f, 1f })
                        {
                            m.Ellipsoid(o + new Vector3(s * 0.0105f, -0.004f, z * 0.0245f), Vector3.right * 0.0085f, Vector3.up * 0.0095f, Vector3.forward * 0.004f, eye, 12, -Mathf.PI / 2, Mathf.PI / 2);
                            m.Ball(o + new Vector3(s * 0.0105f, -0.004f, z * 0.0275f), 0.0028f, GearMat.Shine(new Color(0.7f, 0.2f, 0.95f), 1.4f), 6);
                        }
                    m.Ellipsoid(o + new Vector3(0, -0.019f, 0.0285f), Vector3.right * 0.0035f, Vector3.up * 0.0055f, Vector3.forward * 0.0025f, eye, 8, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Ellipsoid(o + new Vector3(0, -0.019f, -0.0285f), Vector3.right * 0.0035f, Vector3.up * 0.0055f, Vector3.forward * 0.0025f, eye, 8, -Mathf.PI / 2, Mathf.PI / 2);
                    // Seven teeth per face, x from -0.0126 to 0.0126. Each sits 0.0008 further
                    // back per step from the centre, so the row bends with the jaw.
                    for (int i = -3; i <= 3; i++)
                    {
                        m.Box(o + new Vector3(i * 0.0042f, -0.0275f, 0.0225f - Mathf.Abs(i) * 0.0008f), new Vector3(0.0032f, 0.0058f, 0.003f), bone);
                        m.Box(o + new Vector3(i * 0.0042f, -0.0275f, -0.0225f + Mathf.Abs(i) * 0.0008f), new Vector3(0.0032f, 0.0058f, 0.003f), bone);
                    }
                    // Two horns curl up and out from the sides of the cranium. Raising u to the
                    // power 0.8 makes them thin a little faster near the base than a linear taper
                    // would.
                    foreach (float s in new[] { -1f, 1f })
                        m.Path(new[] {
                            o + new Vector3(s * 0.022f, 0.012f, 0), o + new Vector3(s * 0.036f, 0.026f, 0),
                            o + new Vector3(s * 0.040f, 0.044f, 0), o + new Vector3(s * 0.030f, 0.056f, 0)
                        }, (u) => Mathf.Lerp(0.0075f, 0.0008f, Mathf.Pow(u, 0.8f)), bone, 8);
                    return true;
                }
                case "WandPolymorph":
                {
                    var bone = new GearMat(new Color(0.95f, 0.9f, 0.74f), rough: 0.6f);
                    var horn = new GearMat(new Color(0.72f, 0.4f, 0.2f), metal: 0.6f, rough: 0.55f);
                    // High-poly skull (28 segments) with a copper-toned neck tube below it, from
                    // -0.046 to -0.030.
                    m.Ellipsoid(o + new Vector3(0, 0.002f, 0), Vector3.right * 0.021f, Vector3.up * 0.029f, Vector3.forward * 0.021f, bone, 28, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Tube(o + new Vector3(0, -0.046f, 0), o + new Vector3(0, -0.030f, 0), 0.0095f, 0.0125f, horn, 14, true);
                    // Three horn ribs curling over the skull.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = i * 2.0944f + 0.5f, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                        // Each rib starts at the neck and then follows 13 samples up the skull's
                        // surface.
                        var pts = new List<Vector3> { o + new Vector3(ca * 0.011f, -0.036f, sa * 0.011f) };
                        for (int j = 0; j <= 12; j++)
                        {
                            // e is the sample's height measured from the skull centre (0.002) in
                            // units of its 0.029 half-height. r = 0.021·sqrt(1-e²) + 0.0028 traces
                            // the ellipsoid's outline plus clearance. At y = 0.002, e = 0 and r =
                            // 0.0238; at y = 0.022, e ≈ 0.69 and r ≈ 0.018. The floor of 0.02
                            // keeps the square root defined near the poles.
                            float y = Mathf.Lerp(-0.022f, 0.022f, j / 12f), e = (y - 0.002f) / 0.029f;
                            float r = 0.021f * Mathf.Sqrt(Mathf.Max(0.02f, 1f - e * e)) + 0.0028f;
                            pts.Add(o + new Vector3(ca * r, y, sa * r));
                        }
                        m.Path(pts, (u) => Mathf.Lerp(0.0034f, 0.0012f, u), horn, 6);
                    }
                    return true;
                }
                case "WandWeb":
                {
                    // Spokes and a spiral thread, dew drops and a spider at the hub.
                    var wire = new GearMat(new Color(0.93f, 0.93f, 0.96f), rough: 0.3f);
                    // Eight spokes 45° apart in the XY plane, 0.05 long, so they reach the frame
                    // ring drawn after the spiral.
                    for (int i = 0; i < 8; i++)
                    {
                        float a = Mathf.PI * 2 * i / 8f;
                        m.Tube(o, o + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.05f, 0.0019f, 0.0011f, wire, 5, true);
                    }
                    var spiral = new List<Vector3>();
                    // 161 samples over 4.5 turns, the radius growing from 0.007 to 0.048 so the
                    // thread stays inside the 0.05 frame.
                    for (int i = 0; i <= 160; i++)
                    {
                        float t = i / 160f, a = t * Mathf.PI * 2 * 4.5f, r = Mathf.Lerp(0.007f, 0.048f, t);
                        spiral.Add(o + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0));
                    }
                    m.Path(spiral, (u) => Mathf.Lerp(0.0016f, 0.001f, u), wire, 4, false);
                    m.Torus(o, Vector3.forward, 0.05f, 0.0018f, wire, 32, 4);
                    // Five dew drops at angles 0.4 + 1.3i and radii 0.014 + 0.0075i, lifted 0.002
                    // in front of the web plane.
                    for (int i = 0; i < 5; i++)
                    {
                        float a = 0.4f + i * 1.3f, r = 0.014f + i * 0.0075f;
                        m.Ball(o + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0.002f), 0.0032f,
                            GearMat.Shine(new Color(0.75f, 0.9f, 1f), 1.1f), 6);
                    }
                    var spider = new GearMat(new Color(0.06f, 0.05f, 0.07f), rough: 0.6f);
                    m.Ellipsoid(o + new Vector3(0, 0, 0.004f), Vector3.right * 0.0065f, Vector3.up * 0.0085f, Vector3.forward * 0.006f, spider, 10, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Ball(o + new Vector3(0, 0.011f, 0.004f), 0.0042f, spider, 8);
                    // Four pairs of bent legs. (i - 1.5) runs from -1.5 to 1.5, spreading the rows
                    // evenly above and below the body centre.
                    for (int i = 0; i < 4; i++)
                        foreach (float s in new[] { -1f, 1f })
                            m.Path(new[] {
                                o + new Vector3(s * 0.004f, (i - 1.5f) * 0.004f, 0.004f),
                                o + new Vector3(s * 0.012f, (i - 1.5f) * 0.007f + 0.004f, 0.007f),
                                o + new Vector3(s * 0.019f, (i - 1.5f) * 0.009f - 0.003f, 0.004f)
                            }, (u) => 0.0009f, spider, 4);
                    return true;
                }
                case "WandWonder":
                {
                    // Burst of rainbow spikes spread evenly around a white core.
                    m.Ball(o, 0.019f, GearMat.Shine(Color.white, 1.6f), 12);
                    const int n = 16;
                    for (int i = 0; i < n; i++)
                    {
                        // Fibonacci sphere: y steps evenly from 1-1/n to -1+1/n, r = sqrt(1-y²),
                        // and each spike turns by the golden angle 2.39996 rad, which spreads 16
                        // directions nearly evenly. For i = 0, y = 0.9375 and r ≈ 0.348.
                        float y = 1f - 2f * (i + 0.5f) / n, r = Mathf.Sqrt(1f - y * y), a = i * 2.39996f;
                        var d = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                        // Even spikes reach 0.05 and odd ones 0.034. The hue i/16 goes once round
                        // the colour wheel.
                        float len = i % 2 == 0 ? 0.05f : 0.034f;
                        m.Tube(o + d * 0.012f, o + d * len, 0.0065f, 0.0007f,
                            GearMat.Gem(Color.HSVToRGB((float)i / n, 0.75f, 1f), 1f), 6, true);
                    }
                    return true;
                }
                case "WandSecrets":
                    // Flattened pale oval. Blue gem eyes with dark pupils sit on both Z faces, and
                    // two gold rings circle the front and side axes.
                    m.Ellipsoid(o, Vector3.right * 0.038f, Vector3.up * 0.026f, Vector3.forward * 0.026f,
                        new GearMat(new Color(0.96f, 0.94f, 0.88f), rough: 0.7f), 14, -Mathf.PI / 2, Mathf.PI / 2);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        m.Ball(o + new Vector3(0, 0, s * 0.020f), 0.016f, GearMat.Gem(new Color(0.15f, 0.55f, 0.85f), 0.5f), 10);
                        m.Ball(o + new Vector3(0, 0, s * 0.032f), 0.008f, new GearMat(new Color(0.02f, 0.02f, 0.03f), rough: 0.9f), 8);
                    }
                    m.Torus(o, Vector3.forward, 0.040f, 0.0035f, Gold, 24, 5);
                    m.Torus(o, Vector3.right, 0.030f, 0.0035f, Gold, 22, 5);
                    return true;
                case "WandMagicDetection":
                    // Gold rim of radius 0.045 with two cabochons back to back filling its face as
                    // a lens.
                    m.Torus(o, Vector3.forward, 0.045f, 0.0058f, Gold, 32, 8);
                    m.Cabochon(o, Vector3.forward, 0.0415f, 0.0415f, 0.007f, new GearMat(new Color(0.4f, 0.75f, 1f), metal: 0.1f, rough: 0.95f, crevice: 0.8f), 24);
                    m.Cabochon(o, -Vector3.forward, 0.0415f, 0.0415f, 0.007f, new GearMat(new Color(0.4f, 0.75f, 1f), metal: 0.1f, rough: 0.95f, crevice: 0.8f), 24);
                    m.Torus(o, Vector3.forward, 0.0415f, 0.0018f, Gold, 32, 4); // inner ring in the lens
                    // Four beads on the diagonals (45° + 90°·i) at radius 0.0455, just outside the
                    // rim. Each has a torus turned along its outward direction.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = Mathf.PI / 2 * i + Mathf.PI / 4;
                        var pos = o + new Vector3(Mathf.Cos(a) * 0.0455f, Mathf.Sin(a) * 0.0455f, 0);
                        m.Ellipsoid(pos, Vector3.right * 0.0072f, Vector3.up * 0.0072f, Vector3.forward * 0.0072f,
                            GearMat.Shine(new Color(0.5f, 0.85f, 1f), 1.4f), 8, -Mathf.PI / 2, Mathf.PI / 2);
                        m.Torus(pos, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0), 0.0075f, 0.0014f, Gold, 12, 4);
                    }
                    // Gold stem under the rim, joining the lens to the socket.
                    m.Tube(o + new Vector3(0, -0.049f, 0), o + new Vector3(0, -0.062f, 0), 0.0075f, 0.0095f, Gold, 10, true);
                    m.Ball(o, 0.011f, GearMat.Shine(Color.white, 1.2f), 10);
                    return true;
                case "WandFireballs":
                {
                    var fire = GearMat.Shine(new Color(1f, 0.4f, 0.08f), 1.6f);
                    // Three metal prongs 120° apart (offset 0.5 rad) bow out to 0.020 and close to
                    // 0.004 at 0.058, caging the fire gem set at 0.030 between them.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Mathf.PI * 2 * i / 3f + 0.5f;
                        var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        m.Path(new[] { new Vector3(0, 0.002f, 0), d * 0.012f + Vector3.up * 0.012f,
                            d * 0.020f + Vector3.up * 0.030f, d * 0.012f + Vector3.up * 0.050f,
                            d * 0.004f + Vector3.up * 0.058f }, (u) => Mathf.Lerp(0.0032f, 0.0006f, u), metal, 6);
                    }
                    m.Gem(new Vector3(0, 0.030f, 0), Vector3.up, 0.013f, fire, 8, 0.8f, 0.8f, 0.3f, 1.4f);
                    return true;
                }
                case "WandLightningBolts":
                    // Same helper as the lightning wand's shaft top, here at y0 = 0 in the scaled
                    // head frame.
                    LightningHead(m, 0);
                    return true;
                case "WandParalysis":
                {
                    var bloodGem = GearMat.Shine(new Color(0.3f, 0.95f, 0.35f), 1.2f);
                    // Bone ball with green glowing cabochons on both Z faces. Two bone horns rise
                    // from beside the socket and curl back in over it.
                    m.Ball(new Vector3(0, 0.026f, 0), 0.014f, new GearMat(new Color(0.92f, 0.9f, 0.82f), rough: 0.7f), 14);
                    m.Cabochon(new Vector3(0, 0.026f, 0.011f), Vector3.forward, 0.008f, 0.008f, 0.005f, bloodGem, 12);
                    m.Cabochon(new Vector3(0, 0.026f, -0.011f), -Vector3.forward, 0.008f, 0.008f, 0.005f, bloodGem, 12);
                    foreach (float s in new[] { -1f, 1f })
                        m.Path(new[] { new Vector3(s * 0.004f, 0, 0), new Vector3(s * 0.022f, 0.012f, 0),
                            new Vector3(s * 0.026f, 0.036f, 0), new Vector3(s * 0.012f, 0.056f, 0) },
                            (u) => Mathf.Lerp(0.0055f, 0.0007f, Mathf.Pow(u, 0.8f)), Bone, 8);
                    return true;
                }
                case "WandBinding":
                {
                    // Two crossed rings around the violet gem.
                    var hex = GearMat.Gem(new Color(0.6f, 0.25f, 0.95f), 1.1f);
                    // Rings around the Z and X axes cross at right angles around the violet gem at
                    // 0.030. A silver stem joins them to the socket.
                    m.Torus(new Vector3(0, 0.030f, 0), Vector3.forward, 0.024f, 0.0036f, Silver, 24, 6);
                    m.Torus(new Vector3(0, 0.030f, 0), Vector3.right, 0.016f, 0.0026f, Silver, 20, 5);
                    m.Tube(new Vector3(0, 0f, 0), new Vector3(0, 0.014f, 0), 0.005f, 0.005f, Silver, 8, true);
                    m.Gem(new Vector3(0, 0.030f, 0), Vector3.up, 0.011f, hex, 6, 0.9f, 0.9f, 0.4f, 1f);
                    return true;
                }
                case "WandWarMage":
                {
                    var fuller = GearMat.Metal_(GearMat.Steel, 0.65f);
                    m.Tube(new Vector3(0, 0, 0), new Vector3(0, 0.012f, 0), 0.0075f, 0.0105f, Gold, 12, true);
                    // Steel core ellipsoid set on a gold collar.
                    m.Ellipsoid(new Vector3(0, 0.022f, 0), new Vector3(0.0105f, 0, 0), new Vector3(0, 0.021f, 0), new Vector3(0, 0, 0.0105f), fuller, 12, -Mathf.PI / 2, Mathf.PI / 2);
                    var path = new List<Vector2> { new Vector2(0.005f, 0.006f), new Vector2(0.0155f, 0.011f), new Vector2(0.0155f, 0.031f), new Vector2(0.005f, 0.038f) };
                    // Seven flanges, with the angle stepping by 0.8976 rad (about 2π/7). Each is
                    // the 2D outline in path extruded 0.0028 thick and turned about the core, so
                    // the head reads as a flanged mace topped by a gold ball.
                    for (int i = 0; i < 7; i++)
                        m.Plate(path, Vector3.zero, new Vector3(Mathf.Cos(0.3f + i * 0.8976f), 0, Mathf.Sin(0.3f + i * 0.8976f)),
                            Vector3.up, 0.0028f, fuller, true);
                    m.Ball(new Vector3(0, 0.044f, 0), 0.0055f, Gold, 8);
                    return true;
                }
                case "WandEnemyDetection":
                {
                    var gem = GearMat.Gem(new Color(0.95f, 0.08f, 0.06f), 1f);
                    var iris = GearMat.Metal_(new Color(0.15f, 0.13f, 0.14f), 0.5f);
                    var sclera = new GearMat(new Color(0.97f, 0.9f, 0.8f), rough: 0.75f, crevice: 0.45f);
                    var bloodshot = new GearMat(new Color(0.98f, 0.55f, 0.4f), rough: 0.7f, crevice: 0.5f);
                    // A dark cup from -0.040 to -0.024 holds an eyeball. Veined cabochons cover
                    // its front, back and underside.
                    m.Tube(o + new Vector3(0, -0.040f, 0), o + new Vector3(0, -0.024f, 0), 0.011f, 0.016f, iris, 12, true);
                    m.Torus(o + new Vector3(0, -0.024f, 0), Vector3.up, 0.0165f, 0.0032f, iris, 16, 5);
                    m.Ball(o, 0.021f, sclera, 18);
                    m.Cabochon(o + Vector3.forward * 0.0172f, Vector3.forward, 0.0175f, 0.0175f, 0.0042f, bloodshot, 18);
                    m.Cabochon(o - Vector3.forward * 0.0172f, -Vector3.forward, 0.0175f, 0.0175f, 0.0042f, bloodshot, 18);
                    m.Cabochon(o - Vector3.up * 0.0165f, -Vector3.up, 0.0125f, 0.0125f, 0.0045f, bloodshot, 14);
                    // Red iris on the front, with a slit pupil 0.0022 wide and 0.0085 tall just in
                    // front of it.
                    m.Cabochon(o + Vector3.forward * 0.0175f, Vector3.forward, 0.0125f, 0.0125f, 0.0065f, gem, 16);
                    m.Ellipsoid(o + Vector3.forward * 0.0232f, Vector3.right * 0.0022f, Vector3.up * 0.0085f, Vector3.forward * 0.0022f,
                        new GearMat(new Color(0.02f, 0.02f, 0.02f), rough: 0.95f), 8, -Mathf.PI / 2, Mathf.PI / 2);
                    // Four dark claws on the diagonals rise from below the ball, swell out to
                    // 0.030 and curl over its top.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = Mathf.PI / 2 * i + Mathf.PI / 4;
                        float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                        m.Path(new[] {
                            o + new Vector3(ca * 0.015f, -0.026f, sa * 0.015f),
                            o + new Vector3(ca * 0.030f, -0.004f, sa * 0.030f),
                            o + new Vector3(ca * 0.027f,  0.016f, sa * 0.027f),
                            o + new Vector3(ca * 0.0135f, 0.0235f, sa * 0.0135f),
                            o + new Vector3(ca * 0.0075f, 0.0285f, sa * 0.0075f),
                            o + new Vector3(ca * 0.0095f, 0.0345f, sa * 0.0095f)
                        }, (u) => Mathf.Lerp(0.0055f, 0.0012f, u), iris, 7);
                    }
                    return true;
                }
            }
            // Any wand id outside this switch returns false, and WandDress then draws its default
            // head.
            return false;
        }

        /// <summary>
        /// Builds the base model of each held item in its own frame. Wands stand on the origin
        /// along +Y with a shaft of length L between 0.32 and 0.35. Staffs are 1.45 to 1.55 long,
        /// or 45% of that while s_icon is set. The other items are compact shapes near the origin.
        /// An id with no case draws nothing.
        /// </summary>
        private static void HeldItemCore(GearMesh m, string id)
        {
            switch (id)
            {
                case "WandFireballs":
                    {
                        float L = 0.34f;
                        Shaft(m, L, 0.011f, 0.0075f, Wood(0.22f, 0.12f, 0.07f));
                        m.Tube(new Vector3(0, -0.004f, 0), new Vector3(0, 0.07f, 0), 0.0125f, 0.0118f, GearMat.Leather(new Color(0.3f, 0.12f, 0.08f)), 10, true);
                        var helix = new List<Vector3>();
                        // 61 samples over 7 turns (14π) of copper wire from y 0.08 to 0.30. The
                        // radius 0.0105 to 0.0085 stays just above the shaft's taper: about 0.0102
                        // at 0.08 and 0.0079 at 0.30.
                        for (int i = 0; i <= 60; i++)
                        {
                            float u = i / 60f, th = u * Mathf.PI * 14;
                            float y = Mathf.Lerp(0.08f, 0.3f, u), r = Mathf.Lerp(0.0105f, 0.0085f, u);
                            helix.Add(new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r));
                        }
                        m.Path(helix, (u) => 0.0012f, GearMat.Metal_(GearMat.Copper, 0.65f), 4, false);
                        m.Tube(new Vector3(0, L - 0.01f, 0), new Vector3(0, L + 0.004f, 0), 0.009f, 0.012f, Brass, 10, true);
                        var flame = new Vector3(0, L + 0.018f, 0);
                        // Each tongue starts on the brass cap rim at radius 0.009, flares 0.006
                        // further out, then turns back in to 0.004 around a point 0.012 above the
                        // flame gem's base at L+0.018.
                        for (int i = 0; i < 3; i++)     // three flame tongues curling at the top
                        {
                            float a = Mathf.PI * 2 * i / 3f;
                            var q = new Vector3(Mathf.Cos(a) * 0.009f, L + 0.003f, Mathf.Sin(a) * 0.009f);
                            m.Path(new[] { q, q + new Vector3(Mathf.Cos(a) * 0.006f, 0.010f, Mathf.Sin(a) * 0.006f),
                                flame + new Vector3(Mathf.Cos(a) * 0.004f, 0.012f, Mathf.Sin(a) * 0.004f) },
                                (u) => Mathf.Lerp(0.0018f, 0.0008f, u), Brass, 5);
                        }
                        m.Gem(flame, Vector3.up, 0.011f, GearMat.Shine(new Color(1f, 0.4f, 0.1f), 1.4f), 8, 0.6f, 0.9f, 0.5f, 1f);
                        break;
                    }
                case "WandLightningBolts":
                    {
                        float L = 0.35f;
                        Shaft(m, L, 0.010f, 0.007f, Wood(0.78f, 0.72f, 0.6f));
                        var zig = new List<Vector3>();                                  // zigzag silver inlay
                        // 15 points alternate between +0.5 and -0.5 rad about +Z (x = sin·r, z =
                        // cos·r), so the inlay zigzags up the front of the shaft. Its radius
                        // follows the shaft taper.
                        for (int i = 0; i <= 14; i++)
                        {
                            float y = Mathf.Lerp(0.05f, L - 0.03f, i / 14f), a = i % 2 == 0 ? 0.5f : -0.5f;
                            float r = Mathf.Lerp(0.0102f, 0.0074f, i / 14f);
                            zig.Add(new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r));
                        }
                        m.Path(zig, (u) => 0.0013f, Silver, 4, false);
                        m.Tube(new Vector3(0, L - 0.012f, 0), new Vector3(0, L + 0.002f, 0), 0.0085f, 0.0105f, Silver, 10, true);
                        LightningHead(m, L + 0.002f);
                        break;
                    }
                case "WandParalysis":
                    {
                        float L = 0.33f;
                        Shaft(m, L, 0.0095f, 0.0075f, Bone, 10);                        // white bone, green skull tip
                        // Nine rings every 0.031 from 0.04; the top one is at 0.288. Using y/L as
                        // the lerp factor tracks the shaft's taper, with the rings slightly wider
                        // (0.0098 to 0.0078 against 0.0095 to 0.0075).
                        for (int i = 0; i < 9; i++)                                     // knuckles
                            m.Torus(new Vector3(0, 0.04f + i * 0.031f, 0), Vector3.up, Mathf.Lerp(0.0098f, 0.0078f, (0.04f + i * 0.031f) / L), 0.0022f, Bone, 14, 5);
                        // Skull ball on the tip. The green cabochon eye and the dark pupil in
                        // front of it both face +Z.
                        var v = new Vector3(0, L + 0.012f, 0);
                        m.Ball(v, 0.012f, new GearMat(new Color(0.92f, 0.9f, 0.82f), rough: 0.7f), 14);
                        m.Cabochon(v + Vector3.forward * 0.009f, Vector3.forward, 0.0065f, 0.0065f, 0.004f,
                            GearMat.Shine(new Color(0.3f, 0.95f, 0.35f), 1.1f), 12);
                        m.Cabochon(v + Vector3.forward * 0.0122f, Vector3.forward, 0.0028f, 0.0028f, 0.0012f,
                            new GearMat(new Color(0.02f, 0.03f, 0.02f), rough: 0.95f), 8);
                        break;
                    }
                case "WandBinding":
                    {
                        float L = 0.34f;
                        Shaft(m, L, 0.0105f, 0.0078f, Wood(0.07f, 0.06f, 0.07f));
                        // Small rings along a spiral vine, each turned to the vine's tangent.
                        for (int i = 0; i < 18; i++)
                        {
                            // u = i/17, so the 18 rings include both ends, from y 0.06 to L-0.04.
                            // The phase 7π gives 3.5 turns.
                            float u = i / 17f, th = u * Mathf.PI * 7;
                            float y = Mathf.Lerp(0.06f, L - 0.04f, u), r = Mathf.Lerp(0.0112f, 0.0086f, u);
                            var pos = new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r);
                            // Tangent of the helix: the horizontal direction (-sin, cos) plus a
                            // 0.35 climb, then normalized.
                            var tangent = new Vector3(-Mathf.Sin(th), 0.35f, Mathf.Cos(th));
                            var upTan = tangent.normalized;
                            // Even rings take the radial direction as perp, odd ones its cross
                            // product with the tangent. Alternate rings are therefore turned 90°,
                            // like chain links along the vine.
                            var perp = (i % 2 == 0) ? new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th))
                                                    : Vector3.Cross(upTan, new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th)));
                            m.Torus(pos, upTan * 0.0045f, Vector3.Cross(perp, upTan).normalized * 0.003f, 0.0011f, Silver, 10, 4);
                        }
                        m.Tube(new Vector3(0, L - 0.01f, 0), new Vector3(0, L + 0.003f, 0), 0.0085f, 0.011f, Silver, 10, true);
                        m.Gem(new Vector3(0, L + 0.012f, 0), Vector3.up, 0.0085f,
                            GearMat.Gem(new Color(0.6f, 0.25f, 0.95f), 0.9f), 8, 0.45f, 0.9f, 0.55f, 1f);
                        break;
                    }
                case "WandWarMage":
                    {
                        float L = 0.32f;
                        Shaft(m, L, 0.0105f, 0.008f, Wood(0.45f, 0.3f, 0.18f));
                        // Leather grip, a steel pommel under the foot and a gold cap at the top.
                        // WandDress later adds the full head.
                        m.Tube(new Vector3(0, -0.006f, 0), new Vector3(0, 0.09f, 0), 0.0122f, 0.0118f, GearMat.Leather(new Color(0.18f, 0.12f, 0.08f)), 10, true);
                        m.Ball(new Vector3(0, -0.008f, 0), 0.012f, GearMat.Metal_(GearMat.Steel, 0.65f), 10);
                        m.Tube(new Vector3(0, L - 0.015f, 0), new Vector3(0, L, 0), 0.0085f, 0.010f, Gold, 10, true);
                        break;
                    }
                case "WandFear":
                    {
                        float L = 0.33f;
                        // Small skull tip: a bone ball with two dark eye holes 0.005 either side
                        // of centre facing +Z, and a box jaw under it.
                        var eyeOff = new GearMat(new Color(0.02f, 0.02f, 0.03f), rough: 0.95f);
                        Shaft(m, L, 0.0095f, 0.0072f, Bone, 10);
                        m.Ball(new Vector3(0, L + 0.012f, 0), 0.0125f, new GearMat(new Color(0.9f, 0.88f, 0.8f), rough: 0.7f), 14);
                        m.Cabochon(new Vector3(-0.005f, L + 0.016f, 0.0105f), Vector3.forward, 0.0034f, 0.0034f, 0.002f, eyeOff, 8);
                        m.Cabochon(new Vector3(0.005f, L + 0.016f, 0.0105f), Vector3.forward, 0.0034f, 0.0034f, 0.002f, eyeOff, 8);
                        m.Box(new Vector3(0, L + 0.002f, 0.009f), new Vector3(0.012f, 0.005f, 0.006f), new GearMat(new Color(0.85f, 0.83f, 0.74f), rough: 0.7f));
                        break;
                    }
                case "WandPolymorph":
                    {
                        float L = 0.34f;
                        Shaft(m, L, 0.0098f, 0.0072f, Wood(0.3f, 0.45f, 0.2f), 10);
                        var pts = new List<Vector3>();
                        // 41 samples over 5 turns (10π) of purple vine from 0.04 to L-0.03,
                        // following the taper.
                        for (int i = 0; i <= 40; i++)
                        {
                            float t = i / 40f, a = t * Mathf.PI * 10;
                            float y = Mathf.Lerp(0.04f, L - 0.03f, t), r = Mathf.Lerp(0.0102f, 0.0076f, t);
                            pts.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                        }
                        m.Path(pts, (u) => 0.0018f, Wood(0.5f, 0.2f, 0.55f), 4, false);
                        m.Tube(new Vector3(0, L - 0.01f, 0), new Vector3(0, L + 0.004f, 0), 0.0085f, 0.011f, Brass, 10, true);
                        m.Gem(new Vector3(0, L + 0.02f, 0), Vector3.up, 0.011f,
                            GearMat.Shine(new Color(0.6f, 0.4f, 0.9f), 1.3f), 8, 0.9f, 0.9f, 0.4f, 1f);
                        break;
                    }
                case "WandWeb":
                    {
                        float L = 0.33f;
                        Shaft(m, L, 0.0095f, 0.0075f, Wood(0.12f, 0.1f, 0.1f), 10);
                        var wire = new GearMat(new Color(0.9f, 0.9f, 0.92f), rough: 0.3f);
                        // Hub of the small web, 0.022 above the shaft top.
                        var hub = new Vector3(0, L + 0.022f, 0);
                        m.Torus(hub, Vector3.forward, 0.020f, 0.0015f, wire, 18, 4);
                        // Four wires at 45° steps (π/4 apart). Half a turn is enough, since each
                        // wire runs from hub-p0 to hub+p0 through the centre and spans the 0.020
                        // ring.
                        const int e = 4;
                        for (int i = 0; i < e; i++)
                        {
                            float a = Mathf.PI * i / e;
                            var p0 = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.020f;
                            m.Tube(hub - p0, hub + p0, 0.0009f, 0.0009f, wire, 4, true);
                        }
                        m.Torus(hub, Vector3.forward, 0.010f, 0.001f, wire, 14, 4);
                        // Eight rings every 0.026 from 0.05; the top one is at 0.232. Each radius
                        // follows the shaft's taper via d/L.
                        for (int i = 0; i < 8; i++)                                     // thin rings along the shaft
                        {
                            float d = 0.05f + i * 0.026f;
                            m.Torus(new Vector3(0, d, 0), Vector3.up, Mathf.Lerp(0.0098f, 0.0078f, d / L), 0.0012f, wire, 12, 4);
                        }
                        break;
                    }
                case "WandWonder":
                    {
                        float L = 0.33f;
                        Shaft(m, L, 0.0098f, 0.0072f, Wood(0.85f, 0.8f, 0.7f), 10);
                        // Six rainbow bands along the shaft.
                        var cols = new[] { new Color(0.9f,0.2f,0.2f), new Color(0.95f,0.6f,0.15f), new Color(0.95f,0.9f,0.2f), new Color(0.3f,0.8f,0.3f), new Color(0.25f,0.5f,0.95f), new Color(0.6f,0.3f,0.85f) };
                        // Six bands every 0.04, from 0.05 to 0.25, in red through violet. Each
                        // radius follows the shaft taper.
                        for (int i = 0; i < cols.Length; i++)
                        {
                            float d = 0.05f + i * 0.04f;
                            m.Torus(new Vector3(0, d, 0), Vector3.up, Mathf.Lerp(0.0099f, 0.0077f, d / L), 0.0024f, new GearMat(cols[i], rough: 0.5f), 12, 4);
                        }
                        m.Tube(new Vector3(0, L - 0.01f, 0), new Vector3(0, L + 0.004f, 0), 0.0085f, 0.011f, Silver, 10, true);
                        m.Gem(new Vector3(0, L + 0.022f, 0), Vector3.up, 0.012f,
                            GearMat.Shine(new Color(1f, 1f, 1f), 1.5f), 12, 1.2f, 0.9f, 0.3f, 1f);
                        break;
                    }
                case "WandSecrets":
                    {
                        float L = 0.32f;   // elegant hardwood, brass cap
                        Shaft(m, L, 0.009f, 0.007f, Wood(0.2f, 0.12f, 0.08f));
                        // Brass grip sleeve from 0 to 0.07. Above the tip is a brass ring facing
                        // +Z, and two stepped boxes stick out to one side.
                        m.Tube(new Vector3(0, 0, 0), new Vector3(0, 0.07f, 0), 0.0105f, 0.0098f, Brass, 10, true);
                        m.Torus(new Vector3(0, L + 0.016f, 0), Vector3.forward, 0.013f, 0.0028f, Brass, 16, 5);
                        m.Box(new Vector3(0.008f, L - 0.004f, 0), new Vector3(0.012f, 0.004f, 0.005f), Brass);  // pry bit
                        m.Box(new Vector3(0.008f, L - 0.012f, 0), new Vector3(0.008f, 0.004f, 0.005f), Brass);
                        break;
                    }
                case "WandMagicDetection":
                    {
                        float L = 0.33f;
                        // Turned wood shaft, brass collar, lens ring at the crest.
                        Shaft(m, L, 0.0095f, 0.0073f, Wood(0.7f, 0.66f, 0.55f), 10);
                        m.Tube(new Vector3(0, L - 0.012f, 0), new Vector3(0, L + 0.002f, 0), 0.0085f, 0.0105f, Brass, 10, true);
                        // Brass ring facing +Z at L+0.022, with a blue cabochon of radius 0.0145
                        // filling its 0.016 rim.
                        m.Torus(new Vector3(0, L + 0.022f, 0), Vector3.forward, 0.016f, 0.0025f, Brass, 18, 5);
                        m.Cabochon(new Vector3(0, L + 0.022f, 0), Vector3.forward, 0.0145f, 0.0145f, 0.003f,
                            GearMat.Shine(new Color(0.4f, 0.7f, 1f), 1f), 16);
                        break;
                    }
                case "WandEnemyDetection":
                    {
                        float L = 0.33f;
                        // Dark wood shaft, steel collar and a small eye at the tip.
                        Shaft(m, L, 0.0098f, 0.0075f, Wood(0.35f, 0.1f, 0.08f), 10);
                        m.Tube(new Vector3(0, -0.004f, 0), new Vector3(0, 0.06f, 0), 0.0122f, 0.0116f, GearMat.Metal_(GearMat.Steel, 0.65f), 10, true);
                        // Eye at the tip, built from a ball, a red iris cabochon 0.009 out along
                        // +Z and a dark pupil 0.0122 out.
                        var o = new Vector3(0, L + 0.012f, 0);
                        var sclera = new GearMat(new Color(0.92f, 0.9f, 0.82f), rough: 0.7f);
                        var iris = GearMat.Shine(new Color(0.95f, 0.15f, 0.1f), 1.2f);
                        var pupil = new GearMat(new Color(0.02f, 0.02f, 0.02f), rough: 0.95f);
                        m.Ball(o, 0.012f, sclera, 14);
                        m.Cabochon(o + Vector3.forward * 0.009f, Vector3.forward, 0.0065f, 0.0065f, 0.004f, iris, 12);
                        m.Cabochon(o + Vector3.forward * 0.0122f, Vector3.forward, 0.0028f, 0.0028f, 0.0012f, pupil, 8);
                        break;
                    }
                case "StaffFire":
                    {
                        // The icon length 0.675 is 0.45 × 1.5. The other staffs use the same 45%
                        // ratio.
                        float L = s_icon ? 0.675f : 1.5f;
                        var wood = Wood(0.12f, 0.07f, 0.05f);
                        Shaft(m, L, 0.020f, 0.017f, wood);
                        // Iron ferrule at the foot.
                        m.Tube(new Vector3(0, -0.010f, 0), new Vector3(0, 0.05f, 0), 0.021f, 0.020f, Iron, 10, true);
                        // top is written in shaft units and scaled with the head by StaffHead, so
                        // the orb ends 0.09 × 1.6 = 0.144 above L.
                        var top = new Vector3(0, L + 0.09f, 0);
                        m.Push(StaffHead(L));
                        // Grille basket: four rods ride up from the collar and curl together.
                        for (int i = 0; i < 4; i++)
                        {
                            float a = Mathf.PI * i / 2f;
                            var near = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                            // Each rod leaves 0.012 off the axis just below the shaft top, bulges
                            // out to 0.05–0.06, and closes 0.12 above the orb, tapering from 0.011
                            // to 0.003.
                            m.Path(new[] { new Vector3(0, L - 0.02f, 0) + near * 0.012f,
                                new Vector3(0, L + 0.04f, 0) + near * 0.05f,
                                top + near * 0.06f + Vector3.up * 0.02f,
                                top + near * 0.03f + Vector3.up * 0.09f,
                                top + Vector3.up * 0.12f + near * 0.008f }, (u) => Mathf.Lerp(0.011f, 0.003f, u), wood, 6);
                        }
                        // Orange glow ball with a smaller, hotter core at the same centre.
                        m.Ball(top, 0.04f, GearMat.Shine(new Color(1f, 0.38f, 0.08f), 1.8f), 14);
                        m.Ball(top, 0.025f, GearMat.Shine(new Color(1f, 0.85f, 0.4f), 2.2f), 10);
                        for (int i = 0; i < 6; i++)        // blast petals around the lens
                        {
                            float a = Mathf.PI * 2 * i / 6;
                            var path = new List<Vector2> { new Vector2(0, 0.06f), new Vector2(0.014f, 0.02f), new Vector2(0.010f, 0f), new Vector2(-0.010f, 0f), new Vector2(-0.006f, 0.03f) };
                            var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                            // Each petal is a five-point 2D outline extruded 0.004 thick, set 0.02
                            // off the axis and facing outward, with its width along up × d. Inside
                            // the head frame, L-0.16 ends 0.256 below the shaft top.
                            m.Plate(path,
                                new Vector3(0, L - 0.16f, 0) + d * 0.02f, Vector3.Cross(Vector3.up, d),
                                Vector3.up, 0.004f, GearMat.Metal_(new Color(0.55f, 0.2f, 0.08f), 0.5f), false);
                        }
                        m.Pop();
                        break;
                    }
                case "StaffFrost":
                    {
                        float L = s_icon ? 0.675f : 1.5f;
                        Shaft(m, L, 0.019f, 0.016f, Wood(0.72f, 0.8f, 0.86f), 10);
                        // Silver rings at (0.35 + 0.33i)·L/1.5: 0.35, 0.68, 1.01 and 1.34 on the
                        // full staff. The icon staff keeps the same proportions.
                        for (int i = 0; i < 4; i++)
                            m.Torus(new Vector3(0, (0.35f + i * 0.33f) * L / 1.5f, 0), Vector3.up, 0.0185f, 0.004f, Silver, 16, 5);
                        var gemPos = new Vector3(0, L, 0);
                        m.Push(StaffHead(L));
                        // Ice ball crowned by a tall crystal and a ring of shards.
                        var ice = GearMat.Gem(new Color(0.65f, 0.9f, 1f), 0.9f);
                        var iceS = GearMat.Gem(new Color(0.8f, 0.96f, 1f), 1.1f);
                        // Ice ball 0.045 above the shaft top, topped by a tall crystal at 0.080.
                        m.Ball(gemPos + Vector3.up * 0.045f, 0.03f, iceS, 12);
                        m.Gem(gemPos + Vector3.up * 0.080f, Vector3.up, 0.026f, ice, 6, 2.2f, 1.1f, 0.12f, 1.0f);
                        // Eight shards, offset by 0.3 rad. Odd ones rise at about 46° (upward part
                        // 1.056) and even ones at about 25° (0.462) and slightly larger (0.022
                        // against 0.020). Each starts 0.04 from the ball centre along its own
                        // direction.
                        for (int i = 0; i < 8; i++)
                        {
                            bool outer = (i % 2) == 1;
                            float a = Mathf.PI * 2 * i / 8 + 0.3f;
                            float dist = outer ? 0.96f : 0.42f;
                            var dir = new Vector3(Mathf.Cos(a), dist * 1.1f, Mathf.Sin(a));
                            m.Gem(gemPos + Vector3.up * 0.045f + dir.normalized * 0.04f,
                                dir.normalized, outer ? 0.020f : 0.022f, ice, 5, 2.6f, 1f, 0.12f, 1f);
                        }
                        // Silver lathe cup under the ball, flaring from 0.017 to 0.030 and in to
                        // 0.026.
                        m.Lathe(gemPos - Vector3.up * 0.02f, Vector3.up,
                            new[] { new Vector2(0.017f, 0f), new Vector2(0.030f, 0.03f), new Vector2(0.026f, 0.04f) },
                            Silver, 12);
                        m.Pop();
                        break;
                    }
                case "StaffHealing":
                    {
                        // 0.6525 is 0.45 × 1.45, the icon length of this 1.45 staff.
                        float L = s_icon ? 0.6525f : 1.45f;
                        Shaft(m, L, 0.018f, 0.016f, Wood(0.88f, 0.86f, 0.8f), 10);
                        // Twelve dark notches on the +X face, 0.11 apart from 0.1 on the full
                        // staff, scaled by L/1.45.
                        for (int i = 0; i < 12; i++)
                        {
                            float d = (0.1f + i * 0.11f) * L / 1.45f;
                            m.Box(new Vector3(0.017f, d, 0), new Vector3(0.002f, 0.004f, 0.012f),
                                GearMat.Wood(new Color(0.15f, 0.13f, 0.12f)));
                        }
                        // Centre of the cup ring, scaled with the head.
                        var cup = new Vector3(0, L + 0.075f, 0);
                        m.Push(StaffHead(L));
                        m.Torus(cup, Vector3.forward, 0.065f, 0.008f, Gold, 32, 6);              // cup rim
                        m.Tube(new Vector3(0, L - 0.01f, 0), cup - Vector3.up * 0.062f, 0.016f, 0.010f, Gold, 10, true);
                        // A green gem facing +Z, and the same gem facing -Z at the same spot, fill
                        // the ring from both sides.
                        m.Gem(cup, Vector3.forward, 0.026f, GearMat.Shine(new Color(0.45f, 1f, 0.55f), 1.2f), 10, 0.6f, 0.6f, 0.5f, 1f);
                        for (int s = 0; s < 2; s++)
                            m.Gem(cup, -Vector3.forward, 0.026f, GearMat.Shine(new Color(0.45f, 1f, 0.55f), 1.2f), 10, 0.6f, 0.6f, 0.5f, 1f);
                        var leaf = GearMat.Leather(new Color(0.3f, 0.6f, 0.25f));
                        for (int i = 0; i < 5; i++)        // five leaves around the collar
                        {
                            float a = Mathf.PI * 2 * i / 5;
                            // Each leaf starts 0.018 out at the collar and rises along dir,
                            // outward with a 0.6 lift. Its width runs along up × radial direction.
                            var dir = new Vector3(Mathf.Cos(a), 0.6f, Mathf.Sin(a)).normalized;
                            var leafPath = new List<Vector2> { new Vector2(0, 0.05f), new Vector2(0.014f, 0.02f), new Vector2(0, 0), new Vector2(-0.014f, 0.02f) };
                            m.Plate(leafPath,
                                new Vector3(0, L - 0.02f, 0) + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.018f,
                                Vector3.Cross(Vector3.up, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a))), dir, 0.002f, leaf, false);
                        }
                        m.Pop();
                        break;
                    }
                case "StaffThunderLightning":
                    {
                        // 0.675 is 0.45 × 1.5, as for the fire and frost staffs.
                        float L = s_icon ? 0.675f : 1.5f;
                        var dark = Wood(0.36f, 0.25f, 0.15f);
                        Shaft(m, L, 0.020f, 0.018f, dark);
                        m.Tube(new Vector3(0, -0.020f, 0), new Vector3(0, 0.06f, 0), 0.016f, 0.022f, Iron, 10, true);
                        // Three iron rings at 0.5, 0.85 and 1.2 on the full staff, scaled by
                        // L/1.5.
                        for (int i = 0; i < 3; i++)
                            m.Torus(new Vector3(0, (0.5f + i * 0.35f) * L / 1.5f, 0), Vector3.up, 0.0205f, 0.005f, Iron, 16, 5);
                        m.Push(StaffHead(L));
                        for (int s = -1; s <= 1; s += 2)      // two prongs flank the sphere
                            m.Path(new[] { new Vector3(0, L - 0.02f, 0), new Vector3(s * 0.04f, L + 0.05f, 0),
                                new Vector3(s * 0.055f, L + 0.13f, 0), new Vector3(s * 0.03f, L + 0.20f, 0) },
                                (u) => Mathf.Lerp(0.014f, 0.005f, u), dark, 6);
                        // Glowing orb with forked sparks to either side.
                        var orb = new Vector3(0, L + 0.12f, 0);
                        // Blue orb 0.12 above the shaft top, between the two prongs.
                        m.Ball(orb, 0.03f, GearMat.Shine(new Color(0.55f, 0.75f, 1f), 1.8f), 14);
                        for (int s = -1; s <= 1; s += 2)
                        {
                            var fork = new List<Vector3>();
                            // Seven points stepping 0.008 outward each time and switching between
                            // +0.008 and -0.008 in height. This gives a zigzag 0.048 long on each
                            // side of the orb.
                            for (int j = 0; j <= 6; j++)
                                fork.Add(orb + new Vector3(s * 0.008f * j, j % 2 == 0 ? 0.008f : -0.008f, 0));
                            m.Path(fork, (u) => 0.002f, GearMat.Shine(new Color(0.85f, 0.95f, 1f), 2f), 4);
                        }
                        m.Pop();
                        break;
                    }
                case "StaffWoodlands":
                    {
                        // Icon length 0.45 × 1.45, the same as the healing staff's.
                        float L = s_icon ? 0.65250003f : 1.45f;
                        var tree = GearMat.Wood(new Color(0.32f, 0.24f, 0.14f));
                        var path = new List<Vector3>();
                        // The trunk wanders by sin(11u)·0.012 in X and cos(7u)·0.010 in Z, so its
                        // top is off the axis. Its radius tapers from 0.022 to 0.016 and ripples
                        // ±15% with sin(40u).
                        for (int i = 0; i <= 16; i++)              // wobbling trunk
                        {
                            float u = i / 16f;
                            path.Add(new Vector3(Mathf.Sin(u * 11) * 0.012f, u * L, Mathf.Cos(u * 7) * 0.010f));
                        }
                        m.Path(path, (u) => Mathf.Lerp(0.022f, 0.016f, u) * (1 + 0.15f * Mathf.Sin(u * 40)), tree, 8);
                        var bark = new List<Vector3>();
                        // 51 samples over 4.5 turns of green vine at radius 0.021, from 0.2 to
                        // L-0.05. It winds around the straight axis, not the wobbling trunk.
                        for (int i = 0; i <= 50; i++)
                        {
                            float u = i / 50f, th = u * Mathf.PI * 9;
                            float y = Mathf.Lerp(0.2f, L - 0.05f, u);
                            bark.Add(new Vector3(Mathf.Cos(th) * 0.021f, y, Mathf.Sin(th) * 0.021f));
                        }
                        m.Path(bark, (u) => 0.0025f, GearMat.Leather(new Color(0.22f, 0.4f, 0.16f)), 4, false);
                        var fern = GearMat.Leather(new Color(0.28f, 0.55f, 0.2f));     // fern wings
                        for (int i = 0; i < 14; i++)
                        {
                            // A fern leaf at every third vine point, indices 3 to 42 of the 51.
                            // Each faces outward along that point's radial direction and is tipped
                            // halfway between up and out.
                            var p = bark[3 + i * 3];
                            var d = new Vector3(p.x, 0, p.z).normalized;
                            var fernPath = new List<Vector2> { new Vector2(0, 0.022f), new Vector2(0.012f, 0.010f),
                                new Vector2(0.006f, 0), new Vector2(-0.006f, 0), new Vector2(-0.012f, 0.010f) };
                            m.Plate(fernPath, p + d * 0.004f, Vector3.Cross(Vector3.up, d), (Vector3.up + d).normalized, 0.0015f, fern, false);
                        }
                        // The branches and the amber gem grow from the trunk's real top point. It
                        // lies at height L but is off the axis, so StaffHead's pivot at (0,L,0)
                        // keeps it in place vertically.
                        var v = path[path.Count - 1];
                        m.Push(StaffHead(L));
                        for (int i = 0; i < 5; i++)      // five branches cradling the gem
                        {
                            float a = Mathf.PI * 2 * i / 5;
                            m.Path(new[] { v, v + new Vector3(Mathf.Cos(a) * 0.05f, 0.05f, Mathf.Sin(a) * 0.05f),
                                v + new Vector3(Mathf.Cos(a) * 0.036f, 0.12f, Mathf.Sin(a) * 0.036f) },
                                (u) => Mathf.Lerp(0.009f, 0.003f, u), tree, 5);
                        }
                        var gem = v + Vector3.up * 0.085f;
                        m.Ellipsoid(gem, Vector3.right * 0.034f, Vector3.up * 0.045f, Vector3.forward * 0.034f,
                            new GearMat(new Color(0.78f, 0.55f, 0.15f), metal: 0.1f, rough: 0.3f, crevice: 0.15f), 14,
                            -Mathf.PI / 2, Mathf.PI / 2);
                        // A wood cap covers only the upper half (latitudes 0 to π/2) of a wider
                        // ellipsoid sitting on the amber.
                        m.Ellipsoid(gem + Vector3.up * 0.022f, Vector3.right * 0.038f, Vector3.up * 0.022f,
                            Vector3.forward * 0.038f, Wood(0.4f, 0.3f, 0.16f), 14, 0, Mathf.PI / 2);
                        m.Pop();
                        break;
                    }
                case "StaffStriking":
                    {
                        // 0.45 × 1.55, the icon length for this 1.55 staff.
                        float L = s_icon ? 0.69749993f : 1.55f;
                        Shaft(m, L, 0.020f, 0.018f, Wood(0.16f, 0.09f, 0.08f), 12);
                        // Gold rings along the shaft.
                        foreach (float f in new[] { 0.02f, 0.5f * L / 1.55f, 0.52f * L / 1.55f,
                                                    1f * L / 1.55f, 1.02f * L / 1.55f, L - 0.04f })
                            m.Torus(new Vector3(0, f, 0), Vector3.up, 0.021f, 0.004f, Gold, 18, 5);
                        // The gold rings sit at the foot, in pairs at about a third and two thirds
                        // of the full 1.55, and just under the top. The gold lathe then flares
                        // from 0.018 to 0.030 to seat the head.
                        m.Lathe(new Vector3(0, L - 0.03f, 0), Vector3.up,
                            new[] { new Vector2(0.018f, 0f), new Vector2(0.030f, 0.03f), new Vector2(0.022f, 0.05f) },
                            Gold, 14);
                        var cap = new Vector3(0, L + 0.07f, 0);
                        m.Push(StaffHead(L));
                        m.Ball(cap, 0.045f, GearMat.Gem(new Color(0.55f, 0.25f, 1f), 1.3f), 18);
                        // Four gold claws on the diagonals rise from 0.02 off the shaft top, wrap
                        // the purple ball, and end 0.025 in above it.
                        for (int i = 0; i < 4; i++)
                        {
                            float a = Mathf.PI / 2 * i + Mathf.PI / 4;
                            var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                            m.Path(new[] { new Vector3(0, L + 0.02f, 0) + dir * 0.02f,
                                cap + dir * 0.05f - Vector3.up * 0.02f, cap + dir * 0.048f + Vector3.up * 0.03f,
                                cap + dir * 0.025f + Vector3.up * 0.045f }, (u) => Mathf.Lerp(0.006f, 0.0025f, u), Gold, 6);
                        }
                        m.Gem(cap + Vector3.up * 0.060f, Vector3.up, 0.012f,
                            GearMat.Shine(new Color(1f, 0.95f, 0.8f), 1.5f), 4, 1.2f, 1.2f, 0.1f, 1f);
                        m.Pop();
                        break;
                    }
                case "HornBlasting":
                    {
                        var pts = new List<Vector3>();
                        // 21 points on an arc of radius 0.12 spanning 1.1π (198°), starting at (0,
                        // -0.12, 0). Along the way they climb an extra 0.1 and drift 0.03 in Z
                        // toward the bell.
                        for (int i = 0; i <= 20; i++)
                        {
                            float u = i / 20f, th = u * Mathf.PI * 1.1f;
                            pts.Add(new Vector3(Mathf.Sin(th) * 0.12f, -Mathf.Cos(th) * 0.12f + u * 0.1f, u * 0.03f));
                        }
                        var bone = new GearMat(new Color(0.9f, 0.86f, 0.74f), rough: 0.45f);
                        // Bell opens larger with distance u².
                        m.Path(pts, (u) => Mathf.Lerp(0.008f, 0.045f, u * u), bone, 12, false);
                        var bellMouth = pts[pts.Count - 1];
                        // The bell's ring faces along the last path segment.
                        var bellAxis = (pts[pts.Count - 1] - pts[pts.Count - 2]).normalized;
                        m.Torus(bellMouth, bellAxis, 0.045f, 0.005f, GearMat.Metal_(GearMat.Bronze, 0.65f), 24, 5);
                        // Bands at samples 6, 11 and 15. Their radius repeats the path's
                        // Lerp(0.008, 0.045, u²) with u = i/20, so i = 11 gives u² = 0.3025 and
                        // radius 0.0192, plus 0.001 clearance. The axis is the central difference
                        // of the two neighbouring points.
                        foreach (int i in new[] { 6, 11, 15 })
                        {
                            var axis = (pts[i + 1] - pts[i - 1]).normalized;
                            float bellR = Mathf.Lerp(0.008f, 0.045f, (i / 20f) * (i / 20f));
                            m.Torus(pts[i], axis, bellR + 0.001f, 0.0028f, GearMat.Metal_(GearMat.Bronze, 0.65f), 18, 4);
                        }
                        // The mouthpiece reaches 0.02 back beyond the first point, opposite the
                        // first segment's direction.
                        m.Tube(pts[0] - (pts[1] - pts[0]).normalized * 0.02f, pts[0], 0.007f, 0.009f, GearMat.Metal_(GearMat.Bronze, 0.65f), 10, true);     // mouthpiece
                        break;
                    }
                case "NecklaceFireballs":
                    {
                        var chain = new List<Vector3>();
                        for (int i = 0; i <= 40; i++)     // closed chain loop
                        {
                            float th = i * Mathf.PI * 2 / 40;
                            // X radius 0.09, Y radius 0.11, minus a droop (1-cos)·0.02 that is 0
                            // at the top and 0.04 at the bottom, so the loop hangs lowest at y
                            // -0.15. Samples 0 and 40 coincide, closing the loop.
                            chain.Add(new Vector3(Mathf.Sin(th) * 0.09f, Mathf.Cos(th) * 0.11f - (1 - Mathf.Cos(th)) * 0.02f, 0));
                        }
                        FefPotionModels.LinkChainF78(m, chain, 0.003f, Gold);
                        // Five drops, biggest in the middle.
                        for (int i = 0; i < 5; i++)
                        {
                            // Drops at angles π, π±0.6 and π±1.2 around the bottom of the loop,
                            // with radii 0.0145 in the middle, 0.0128 next to it and 0.0112 at the
                            // ends.
                            float th = Mathf.PI + (i - 2) * 0.6f, r = i == 2 ? 0.0145f : (i == 1 || i == 3) ? 0.0128f : 0.0112f;
                            // Each drop hangs 0.016 + r/2 below the chain at its angle. It gets a
                            // gold wire up to the chain, a darker inner ball lowered by r/4, a
                            // gold cap, a small ring and a highlight bead on its front.
                            var p = new Vector3(Mathf.Sin(th) * 0.09f, Mathf.Cos(th) * 0.11f - (1 - Mathf.Cos(th)) * 0.02f - 0.016f - r * 0.5f, 0);
                            m.Tube(p + Vector3.up * (r + 0.016f), p + Vector3.up * r, 0.0015f, 0.0015f, Gold, 5, true);
                            m.Ball(p, r, GearMat.Shine(new Color(0.95f, 0.22f, 0.04f), 0.35f), 14);
                            m.Ball(p + Vector3.down * r * 0.25f, r * 0.88f, GearMat.Shine(new Color(0.62f, 0.1f, 0.02f), 0.2f), 12);
                            m.Lathe(p + Vector3.up * r * 0.85f, Vector3.up,
                                new[] { new Vector2(r * 0.55f, 0f), new Vector2(r * 0.42f, r * 0.22f), new Vector2(r * 0.2f, r * 0.4f) }, Gold, 10);
                            m.Torus(p + Vector3.up * (r + 0.017f), Vector3.right, 0.0036f, 0.0008f, Gold, 12, 5);
                            m.Ball(p + new Vector3(-r * 0.35f, r * 0.4f, r * 0.8f), r * 0.18f, GearMat.Shine(new Color(1f, 0.8f, 0.5f), 0.7f), 6);
                        }
                        break;
                    }
                case "AmuletPlanes":
                    {
                        var mount = GearMat.Metal_(GearMat.Silver, 0.8f);
                        // Main silver ring centred at y 0.05 facing +Z. Two thinner rings sit on
                        // the diagonal axes (1,1,0) and (-1,1,0).
                        m.Torus(new Vector3(0, 0.05f, 0), Vector3.forward, 0.040f, 0.007f, mount, 28, 6);
                        m.Torus(new Vector3(0, 0.05f, 0), new Vector3(1, 1, 0), 0.034f, 0.004f, mount, 24, 5);
                        m.Torus(new Vector3(0, 0.05f, 0), new Vector3(-1, 1, 0), 0.034f, 0.004f, mount, 24, 5);
                        for (int i = 0; i < 12; i++)      // twelve coloured gems set around the rim
                        {
                            // Twelve gems every π/6 (0.5236 rad) on the 0.04 rim, set 0.0058 in
                            // front. The hue i/12 goes once round the colour wheel.
                            float a = i * 0.5236f;
                            var p = new Vector3(Mathf.Cos(a) * 0.04f, 0.05f + Mathf.Sin(a) * 0.04f, 0.0058f);
                            m.Ellipsoid(p, Vector3.right * 0.0046f, Vector3.up * 0.0046f, Vector3.forward * 0.0042f,
                                GearMat.Gem(Color.HSVToRGB(i / 12f, 0.6f, 1f), 0.6f), 8, -Mathf.PI / 2, Mathf.PI / 2);
                            m.Torus(p, Vector3.forward, 0.0048f, 0.0011f, mount, 10, 3);
                        }
                        // Two curves of gold links from the pendant up to the clasp.
                        var start = new Vector3(0, 0.115f, 0);
                        var clasp = new Vector3(0, 0.235f, 0);
                        foreach (float s in new[] { -1f, 1f })
                        {
                            var mid = new Vector3(s * 0.024f, 0.17f, 0);
                            for (int i = 0; i < 20; i++)
                            {
                                float t = (i + 0.5f) / 20f;
                                // Quadratic Bézier: (1-t)²·start + 2(1-t)t·mid + t²·clasp, with
                                // mid pushed 0.024 to one side. Sampling at (i+0.5)/20 puts each
                                // link at the centre of its step.
                                var p = (1 - t) * (1 - t) * start + 2 * (1 - t) * t * mid + t * t * clasp;
                                // Derivative of the same curve, used only for its direction.
                                var tan = 2 * (1 - t) * (mid - start) + 2 * t * (clasp - mid);
                                var side = Vector3.Cross(tan.normalized, Vector3.forward).normalized;
                                // Even links face +Z; odd ones turn to side, perpendicular to both
                                // the tangent and Z, so neighbouring links stand crosswise.
                                m.Torus(p, i % 2 == 0 ? Vector3.forward : side, 0.0062f, 0.0015f, Gold, 12, 4);
                            }
                        }
                        m.Ellipsoid(new Vector3(0, 0.239f, 0), Vector3.right * 0.011f, Vector3.up * 0.0075f, Vector3.forward * 0.005f,
                            Gold, 10, -Mathf.PI / 2, Mathf.PI / 2);
                        FefPotionModels.PlanesOrbWR(m, new Vector3(0, 0.05f, 0), mount);
                        // Two larger gems at x = ±0.04 on the rim, blue on the left and orange on
                        // the right, each in its own silver ring.
                        for (int s = -1; s <= 1; s += 2)
                        {
                            var p = new Vector3(s * 0.04f, 0.05f, 0.0062f);
                            m.Ellipsoid(p, Vector3.right * 0.0085f, Vector3.up * 0.0085f, Vector3.forward * 0.0075f,
                                GearMat.Gem(s < 0 ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.5f, 0.2f), 0.7f), 12, -Mathf.PI / 2, Mathf.PI / 2);
                            m.Torus(p, Vector3.forward, 0.0092f, 0.0018f, mount, 14, 4);
                        }
                        // Small ring at y 0.1, above the main ring.
                        m.Torus(new Vector3(0, 0.1f, 0), Vector3.right, 0.016f, 0.002f, mount, 16, 4);
                        break;
                    }
                case "ElementalGemEarth":
                case "ElementalGemWater":
                case "ElementalGemAir":
                case "ElementalGemFire":
                    {
                        // The fire and water branches break after their helper, so !air && !water
                        // is true only for Earth, and Air falls through to the last call.
                        bool air = id.EndsWith("Air"), fire = id.EndsWith("Fire"), water = id.EndsWith("Water");
                        var gold = GearMat.Metal_(GearMat.Gold, 0.65f);                 // gold setting on every variant
                        if (fire) { FefPotionModels.FireGem11(m, gold); break; }
                        if (water) { FefPotionModels.WaterGem11(m, gold); break; }
                        if (!air && !water) { FefPotionModels.EarthGemWR(m, gold); break; }
                        FefPotionModels.AirGemWR(m, gold);
                        break;
                    }
                case "Driftglobe":
                    {
                        // Glass globe around a glowing core, on a bronze ring with three feet.
                        var hub = new Vector3(0, 0.060f, 0);
                        // A pale, almost fully rough glass ball around a small bright core.
                        m.Ball(hub, 0.050f, new GearMat(new Color(0.8f, 0.92f, 1f), metal: 0.1f, rough: 0.98f, crevice: 0.35f), 18);
                        m.Ball(hub, 0.022f, GearMat.Shine(new Color(1f, 0.97f, 0.8f), 2.2f), 12);
                        m.Torus(hub - Vector3.up * 0.03f, Vector3.up, 0.04f, 0.004f, GearMat.Metal_(GearMat.Bronze, 0.65f), 24, 5);
                        // Three bronze legs 120° apart, leaning inward from the ring (radius 0.04
                        // at y 0.03) down to radius 0.03 at y 0.
                        for (int i = 0; i < 3; i++)
                        {
                            float a = Mathf.PI * 2 * i / 3f;
                            m.Tube(new Vector3(Mathf.Cos(a) * 0.04f, 0.03f, Mathf.Sin(a) * 0.04f),
                                new Vector3(Mathf.Cos(a) * 0.03f, 0, Mathf.Sin(a) * 0.03f), 0.003f, 0.0035f,
                                GearMat.Metal_(GearMat.Bronze, 0.65f), 6, true);
                        }
                        break;
                    }
                case "PipesHaunting":
                    {
                        var bone = new GearMat(new Color(0.9f, 0.86f, 0.74f), rough: 0.45f);
                        for (int i = 0; i < 7; i++)
                        {
                            // Pipe i is 0.17 - 0.016i long, so from 0.17 down to 0.074. x runs
                            // from -0.051 to 0.051 in steps of 0.017. Every top sits at y 0.1, so
                            // the bottoms step up from left to right.
                            float L = 0.17f - i * 0.016f, x = (i - 3) * 0.017f;
                            m.Tube(new Vector3(x, 0.1f - L, 0), new Vector3(x, 0.1f, 0), 0.0075f, 0.0075f, bone, 10, true);
                            // A dark disc 0.0005 high and radius 0.0045 on each 0.0075 pipe top
                            // marks the bore.
                            m.Tube(new Vector3(x, 0.1f, 0), new Vector3(x, 0.1005f, 0), 0.0045f, 0.0045f,
                                new GearMat(new Color(0.08f, 0.06f, 0.05f), rough: 0.1f), 8, true);
                        }
                        // Two leather bands across all seven pipes, at y 0.075 and 0.040.
                        foreach (float y in new[] { 0.075f, 0.040f })
                            m.Box(new Vector3(0, y, 0), new Vector3(0.13f, 0.012f, 0.018f), GearMat.Leather(new Color(0.18f, 0.1f, 0.08f)));
                        break;
                    }
            }
        }

        /// <summary>
        /// k multiplies every length and thickness, so one shape serves the preview (k = 1) and the
        /// body (k = b.K). The profile runs from the bottom centre at -0.13, swells to 0.072 wide,
        /// pinches to a 0.030 neck near -0.004, and flares into a short lip at 0.016. It is
        /// revolved about Y.
        /// </summary>
        public static void PouchMesh(GearMesh m, float k)
        {
            var hide = GearMat.Leather(new Color(0.42f, 0.26f, 0.15f));
            var dark = GearMat.Leather(new Color(0.22f, 0.13f, 0.08f));
            var profile = new List<Vector2>();                                   // bulging body, mouth up
            foreach (var q in new[] { new Vector2(0, -0.130f), new Vector2(0.040f, -0.125f), new Vector2(0.065f, -0.100f),
                new Vector2(0.072f, -0.065f), new Vector2(0.066f, -0.035f), new Vector2(0.045f, -0.012f),
                new Vector2(0.030f, -0.004f), new Vector2(0.036f, 0.006f), new Vector2(0.034f, 0.016f) })
                profile.Add(q * k);
            m.Lathe(Vector3.zero, Vector3.up, profile, hide, 16, k1: 0.72f);
            // Dark drawstring ring around the neck.
            m.Torus(new Vector3(0, -0.006f * k, 0), Vector3.up, 0.031f * k, 0.0035f * k, dark, 18, 5);
            for (int s = -1; s <= 1; s += 2)                                     // pull-cord gathers down the front
                m.Path(new[] { new Vector3(s * 0.010f * k, -0.006f * k, 0.022f * k),
                    new Vector3(s * 0.016f * k, -0.030f * k, 0.040f * k),
                    new Vector3(s * 0.014f * k, -0.055f * k, 0.050f * k) }, (u) => 0.0022f * k, dark, 4);
            var knot = new List<Vector2>                                         // flap over the mouth
                { new Vector2(-0.045f, 0), new Vector2(0.045f, 0), new Vector2(0.040f, -0.045f),
                  new Vector2(0, -0.062f), new Vector2(-0.040f, -0.045f) };
            // The five-point flap outline is scaled by k, hung over the front at z 0.052k and
            // tipped forward by the (0.95 up, 0.3 forward) direction.
            m.Plate(GearVecExt.Scale(knot, k), new Vector3(0, -0.012f * k, 0.052f * k), Vector3.right,
                (Vector3.up * 0.95f + Vector3.forward * 0.3f).normalized, 0.004f * k, dark, true);
            var buckle = new Vector3(0, -0.065f * k, 0.066f * k);
            // Silver buckle on the flap with a smaller violet jewel 0.004k in front of it.
            m.Cabochon(buckle, Vector3.forward, 0.012f * k, 0.012f * k, 0.004f * k,
                GearMat.Metal_(GearMat.Silver, 0.8f), 14);
            m.Cabochon(buckle + Vector3.forward * 0.004f * k, Vector3.forward, 0.006f * k, 0.006f * k, 0.002f * k,
                GearMat.Shine(new Color(0.55f, 0.4f, 1f), 1.2f), 10);            // violet jewel
            m.Box(new Vector3(0, 0.012f * k, -0.026f * k), new Vector3(0.026f * k, 0.032f * k, 0.005f * k), dark);  // tag at the back
        }

        /// <summary>
        /// Hangs the pouch at the right hip. Its distance out from the waist is measured on the
        /// body when a surface exists, otherwise it uses 0.17k, and it is always kept between 0.1k
        /// and 0.26k.
        /// </summary>
        public static void PouchOn(GearDesign d, GearBody b)
        {
            float k = b.K;
            Matrix4x4 waist = b.Waist();
            float lift = -0.02f * k;
            float reach = 0.17f * k;
            if (b.HasSurf)
            {
                // Probes outward along +X from just behind and below the waist centre. A NaN
                // result is ignored, and a hit farther than 0.26k is capped there.
                float rr = b.Reach(waist, new Vector3(0, lift, -0.02f * k), Vector3.right, 0.04f * k, 0.98f, 0.3f * k);
                if (!float.IsNaN(rr)) reach = Mathf.Min(rr, 0.26f * k);
            }
            // With k = 1, a probe result of 0.3 becomes 0.26 after the Min, and the bag centre
            // goes 0.295 out. With no surface, 0.17 passes through unchanged.
            reach = Mathf.Clamp(reach, 0.1f * k, 0.26f * k);
            Vector3 bag = new Vector3(reach + 0.035f * k, lift + 0.01f * k, -0.03f * k);
            // Moves to the bag point, turns 100° about Y and rolls 6°. The tuning matrix is
            // applied last, in the bag's own frame.
            Matrix4x4 o = waist * Matrix4x4.Translate(bag) * Matrix4x4.Rotate(Quaternion.Euler(0, 100, 6));
            var pm = new GearMesh();
            FefGearItems.PouchMesh(pm, k);
            d.Add("Hips", "pouch", o * FefGearTune.Get("pouch"), pm);
        }

        /// <summary>
        /// Normalizing dir makes len the true length. The crystal runs at full radius for the first
        /// 70%, then tapers to a 0.0015 point.
        /// </summary>
        public static void EGemCrystal(GearMesh m, Vector3 from, Vector3 dir, float len, float r, GearMat mat)
        {
            dir = dir.normalized;
            var mid = from + dir * (len * 0.7f);
            m.Tube(from, mid, r, r, mat, 6, true);
            m.Tube(mid, from + dir * len, r, 0.0015f, mat, 6, true);
        }

        public static void IounStone(GearMesh m, string id, float k)
        {
            // FefPotionModels.PC2CIoun is tried first; when it returns true it has built the
            // stone. Otherwise r = 0.03k sets the size of every shape below.
            if (FefPotionModels.PC2CIoun(m, id, k)) return;
            float r = 0.030f * k;
            switch (id)
            {
                case "IounAgility":                      // red gem girdled by gold
                    m.Gem(Vector3.zero, Vector3.up, r, GearMat.Gem(new Color(0.8f, 0.05f, 0.08f), 1.1f), 12, 0.7f, 1.3f, 0.4f, 1f);
                    m.Torus(Vector3.zero, Vector3.up, r, r * 0.09f, GearMat.Metal_(GearMat.Gold, 0.65f), 24, 5);
                    break;
                case "IounFortitude":                    // tilted orange block
                    var fied = GearMat.Gem(new Color(0.85f, 0.35f, 0.08f), 0.4f);
                    // The fixed tilt is pushed for the block alone and popped before anything else
                    // is drawn.
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(18, 25, 20)));
                    m.Box(Vector3.zero, new Vector3(r * 0.75f, 0, 0), new Vector3(r * 0.77f, r * 1.10f, r * 0.385f),
                        new Vector3(0, 0, r * 0.6f), fied);
                    m.Pop();
                    break;
                case "IounInsight":                      // blue orb with luminous core
                    m.Gem(Vector3.zero, Vector3.up, r, GearMat.Gem(new Color(0.08f, 0.25f, 0.95f), 1.4f), 12, 0.45f, 0.85f, 0.6f, 1f);
                    m.Ball(Vector3.zero, r * 0.4f, GearMat.Shine(new Color(0.55f, 0.75f, 1f), 1.6f), 8);
                    break;
                case "IounIntellect":                    // violet bipyramid girdled by silver
                    // Two flat 8-sided gems set base to base, one pointing up and one down, form
                    // the bipyramid around a silver band.
                    m.Gem(Vector3.zero, Vector3.up, r, GearMat.Gem(new Color(0.6f, 0.12f, 0.85f), 1.0f), 8, 0.9f, 0.01f, 0.01f, 1f);
                    m.Gem(Vector3.zero, Vector3.down, r, GearMat.Gem(new Color(0.45f, 0.08f, 0.7f), 1.0f), 8, 0.9f, 0.01f, 0.01f, 1f);
                    m.Torus(Vector3.zero, Vector3.up, r * 0.98f, r * 0.08f, GearMat.Metal_(GearMat.Silver, 0.65f), 16, 4);
                    break;
                case "IounLeadership":                   // tilted golden triangle
                    var path = new List<Vector2> { new Vector2(0, r * 1.25f), new Vector2(-r * 1.10f, -r * 0.65f), new Vector2(r * 1.10f, -r * 0.65f) };
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(24, 20, 28)));
                    // The triangle is extruded 2.2r thick, under its own fixed tilt.
                    m.Plate(path, Vector3.zero, Vector3.right, Vector3.forward, r * 2.2f, GearMat.Gem(new Color(1f, 0.82f, 0.1f), 1f), true);
                    m.Pop();
                    break;
                case "IounStrength":                     // flattened teal spheroid girdled by gold
                    m.Ellipsoid(Vector3.zero, Vector3.right * r * 1.35f, Vector3.up * r * 0.6f, Vector3.forward * r * 1.35f,
                        GearMat.Gem(new Color(0.05f, 0.7f, 0.65f), 1f), 14, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Torus(Vector3.zero, Vector3.up, r * 1.3f, r * 0.08f, GearMat.Metal_(GearMat.Gold, 0.65f), 20, 4);
                    break;
                case "IounProtection":                   // pink bipyramid kissed by gold
                    m.Gem(Vector3.zero, Vector3.up, r * 1.1f, GearMat.Gem(new Color(1f, 0.45f, 0.62f), 0.9f), 8, 1.1f, 0.12f, 0.08f, 1f);
                    m.Torus(Vector3.zero, Vector3.up, r * 1.0f, r * 0.1f, GearMat.Metal_(GearMat.Gold, 0.65f), 16, 4);
                    break;
                default: // Regeneration (and fallback): green orb girdled by gold
                    m.Gem(Vector3.zero, Vector3.up, r * 0.75f, GearMat.Gem(new Color(0.12f, 0.8f, 0.25f), 1), 8, 1.9f, 1.9f, 0.01f, 1f);
                    m.Torus(Vector3.zero, Vector3.up, r * 0.78f, r * 0.13f, GearMat.Metal_(GearMat.Gold, 0.65f), 18, 5);
                    break;
            }
        }

        /// <summary>
        /// Six 60° wedges alternating between colours a and b. The same tilt is pushed and popped
        /// around each wedge, so they share one axis and together close the ball.
        /// </summary>
        private static void Marbled(GearMesh m, float r, Color a, Color b)
        {
            // Six alternating wedges of two colours.
            for (int i = 0; i < 6; i++)
            {
                float a0 = Mathf.PI * 2 * i / 6, a1 = Mathf.PI * 2 * (i + 1) / 6;
                var mat = GearMat.Shine(i % 2 == 0 ? a : b, 0.85f);
                m.Push(Matrix4x4.Rotate(Quaternion.Euler(35, 0, 25)));   // tilted axis

                m.Ellipsoid(Vector3.zero, Vector3.right * r, Vector3.up * r, Vector3.forward * r, mat, 18,
                    -Mathf.PI / 2, Mathf.PI / 2, 0, a0, a1);
                m.Pop();
            }
        }

        /// <summary>
        /// Floats an ioun stone above the head and registers it to circle there. The skull size
        /// comes from fixed defaults, refined by FitHead when the body has a surface.
        /// </summary>
        public static void IounOn(GearDesign d, GearBody b, string id)
        {
            float k = b.K;
            Matrix4x4 head = b.Head();
            // Skull centre and extents, measured on the body surface when available.
            Vector3 skullC = new Vector3(0, 0.09f * k, 0.018f * k);
            float skullZ = 0.090f * k, skullY = 0.112f * k, skullX = 0.102f * k;
            if (b.HasSurf)
                FefGearModels.FitHead(b, head, ref skullC, ref skullZ, ref skullY, ref skullX);
            var mesh = new GearMesh();
            // The body stone is built at 1.5 times the body scale.
            IounStone(mesh, id, k * 1.5f);
            float h = 0.020f * k;                     // half the stone's height
            // Half-height from the stone's vertex Y range; vertices spanning -0.04 to 0.04 give h
            // = 0.04. An empty mesh keeps the default 0.020k.
            if (mesh.V.Count > 0)
            {
                float lo = mesh.V[0].y, hi = lo;
                foreach (var v in mesh.V) { lo = Mathf.Min(lo, v.y); hi = Mathf.Max(hi, v.y); }
                h = (hi - lo) * 0.5f;
            }
            // The stone's centre sits above the skull top by its own half-height plus a 0.06k gap,
            // so its base clears the head.
            Vector3 stone = skullC + Vector3.up * (skullY + h + 0.06f * k);
            // Orbit radius is the larger of the skull's depth and width, plus 5%, clamped to
            // 0.08k–0.16k. The defaults with k = 1 give 0.102 × 1.05 = 0.1071, inside the range.
            float ring = Mathf.Clamp(Mathf.Max(skullZ, skullX) * 1.05f, 0.08f * k, 0.16f * k);
            Matrix4x4 o = head * Matrix4x4.Translate(stone + new Vector3(ring, 0, 0));
            // The stone is placed ring out along the head's X axis. AddOrbit also gets the
            // world-space centre and up axis it circles, plus the value 75.
            d.AddOrbit("Head", "ioun", o * FefGearTune.Get("ioun"), mesh,
                head.MultiplyPoint3x4(stone), head.MultiplyVector(Vector3.up), 75f);
        }

        public static void QuiverMesh(GearMesh m, string id, float k)
        {
            // Only QuiverEhlonna takes the green hide, gold fittings, front ridges and 14
            // white-fletched arrows. Any other id gets the brown quiver with straps and 9
            // red-fletched arrows.
            bool k2 = id == "QuiverEhlonna";
            var hide = k2 ? GearMat.Leather(new Color(0.16f, 0.32f, 0.17f))
                          : GearMat.Leather(new Color(0.5f, 0.33f, 0.18f));
            var metal = k2 ? GearMat.Metal_(GearMat.Gold, 0.65f) : GearMat.Metal_(new Color(0.78f, 0.6f, 0.3f), 0.65f);
            float h = 0.5f * k;
            float r = 0.042f * k;
            // Profile from the bottom centre out to 0.85r, then up to 1.05r at the mouth, height
            // 0.5k.
            m.Lathe(Vector3.zero, Vector3.up,
                new[] { new Vector2(0, 0), new Vector2(r * 0.85f, 0), new Vector2(r, 0.02f * k), new Vector2(r * 1.05f, h), new Vector2(r * 0.98f, h) },
                hide, 16, 1f, 0.75f);
            m.Torus(new Vector3(0, h, 0), Vector3.up, r * 1.05f, 0.005f * k, metal, 20, 5);    // mouth rim
            m.Torus(new Vector3(0, 0.02f * k, 0), Vector3.up, r, 0.004f * k, metal, 20, 5);    // base welt
            // Efficient: leather shoulder straps with toggle pegs; Ehlonna: ridged scales down the front.
            if (!k2)
                for (int s = -1; s <= 1; s += 2)
                {
                    var strapP = new Vector3(s * r * 1.25f, 0.05f * k, -0.005f * k);
                    // The left strap is 0.36k long and the right 0.42k. Only the left one carries
                    // the two wooden pegs.
                    float len = s < 0 ? 0.36f * k : 0.42f * k;
                    m.Lathe(strapP, Vector3.up,
                        new[] { new Vector2(0, 0), new Vector2(0.018f * k, 0), new Vector2(0.020f * k, len), new Vector2(0.019f * k, len) },
                        GearMat.Leather(new Color(0.42f, 0.27f, 0.15f)), 10);
                    m.Torus(strapP + Vector3.up * len, Vector3.up, 0.020f * k, 0.003f * k, metal, 14, 4);
                    if (s < 0)
                        for (int j = 0; j < 2; j++)
                            m.Tube(strapP + new Vector3((j - 0.5f) * 0.012f * k, len, 0), strapP + new Vector3((j - 0.5f) * 0.014f * k, len + 0.16f * k, 0),
                                0.0035f * k, 0.003f * k, GearMat.Wood(new Color(0.55f, 0.42f, 0.25f)), 6, true);  // toggle pegs
                }
            if (k2)
            {
                // Nine ridges every 0.045k from 0.06k up to 0.42k. They alternate ±0.35 rad around
                // the front (+Z, π/2) and sit on an oval whose Z is scaled by 0.77.
                for (int i = 0; i < 9; i++)
                {
                    float y = 0.06f * k + i * 0.045f * k;
                    float th = Mathf.PI / 2 + (i % 2 == 0 ? 0.35f : -0.35f);
                    var dir = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th) * 0.75f).normalized;
                    var ridge = new List<Vector2> { new Vector2(0, 0.022f), new Vector2(0.009f, 0.008f), new Vector2(0, -0.004f), new Vector2(-0.009f, 0.008f) };
                    m.Plate(GearVecExt.Scale(ridge, k), new Vector3(Mathf.Cos(th) * r * 1.02f, y, Mathf.Sin(th) * r * 0.77f) + dir * 0.002f * k, Vector3.Cross(Vector3.up, dir), Vector3.up, 0.0015f * k, metal, false);
                }
            }
            // Arrow count and fletching colour follow the same choice as the hide.
            int n = k2 ? 14 : 9;
            var woodM = GearMat.Wood(new Color(0.62f, 0.48f, 0.3f));
            var fletch = k2 ? new GearMat(new Color(0.95f, 0.95f, 0.92f), rough: 0.3f) : new GearMat(new Color(0.7f, 0.18f, 0.12f), rough: 0.3f);
            for (int i = 0; i < n; i++)
            {
                float th = i * 2.39996f;                      // golden-angle spiral over the mouth disc
                // sqrt((i+0.5)/n) gives each arrow an equal share of the disc's area, scaled to
                // 0.75r so they fit inside the mouth. Z is squeezed by 0.75 as well. For n = 9 and
                // i = 0, rr = sqrt(0.0556)·0.0315 ≈ 0.0074.
                float rr = Mathf.Sqrt((i + 0.5f) / n) * r * 0.75f;
                var bot = new Vector3(Mathf.Cos(th) * rr, h - 0.06f * k, Mathf.Sin(th) * rr * 0.75f);
                // Each arrow leans slightly outward from the centre: 0.08 of X and 0.06 of Z per
                // unit of rise.
                var dir = new Vector3(Mathf.Cos(th) * 0.08f, 1f, Mathf.Sin(th) * 0.06f).normalized;
                float L = (0.17f + 0.03f * Mathf.Sin(i * 3.1f)) * k;    // gentle height variation per bolt
                // tip is the upper end. The arrows stand fletching-up from 0.06k below the mouth,
                // with a dark nock cap on top.
                var tip = bot + dir * L;
                m.Tube(bot, tip, 0.0028f * k, 0.0028f * k, woodM, 5, false);
                for (int s = 0; s < 3; s++)                            // three vanes, twisted 120°
                {
                    float a = th + s * Mathf.PI * 2.0f / 3.0f;
                    var outA = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    var vane = new List<Vector2> { new Vector2(0, 0), new Vector2(0.011f, 0.012f), new Vector2(0.011f, 0.05f), new Vector2(0, 0.058f) };
                    // Each vane is a four-point outline 0.058 long, starting 0.062k below the top
                    // end along the arrow and facing its own outward direction.
                    m.Plate(GearVecExt.Scale(vane, k), tip - dir * 0.062f * k, outA, dir, 0.0012f * k, fletch, false);
                }
                m.Tube(tip, tip + dir * 0.006f * k, 0.0032f * k, 0.0026f * k, GearMat.Wood(new Color(0.15f, 0.1f, 0.06f)), 5, true);
            }
        }

        /// <summary>
        /// Slings the quiver on the back and adds a carry strap over the shoulder. Both are
        /// measured on the body surface when it exists.
        /// </summary>
        public static void QuiverOn(GearDesign d, GearBody b, string id)
        {
            float k = b.K;
            Matrix4x4 chest = b.Chest();
            float z = -0.13f * k;
            var srel = new Vector3(0.02f * k, -0.32f * k, 0);
            if (b.HasSurf)
            {
                // Probes backward from a chest point 0.20k down. The quiver then sits 0.05k behind
                // the surface found: a reach of 0.11k gives srel.z = -0.16k.
                float rr = b.Reach(chest, new Vector3(srel.x, -0.20f * k, 0), Vector3.back, 0.06f * k);
                if (!float.IsNaN(rr)) z = -rr;
            }
            srel.z = z - 0.05f * k;
            // Turns the quiver 180° to face away, pitches it -8°, then rolls it -24° across the
            // back.
            Matrix4x4 o = chest * Matrix4x4.Translate(srel) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, -24) * Quaternion.Euler(-8, 180, 0));
            var qm = new GearMesh();
            QuiverMesh(qm, id, k);
            d.Add("Spine2", "quiver", o * FefGearTune.Get("quiver"), qm);

            var barM = new GearMesh();                 // carry strap up the back, sewn at each end
            var cord = GearMat.Leather(new Color(0.28f, 0.17f, 0.1f));
            var pts = new List<Vector3>();
            // The strap ends are the quiver-local heights 0.45k and 0.06k. They are taken to world
            // space through o and then back into chest-local space with the inverse, because the
            // strap mesh is added under the chest matrix rather than the quiver's.
            var topW = o.MultiplyPoint3x4(new Vector3(0, 0.45f * k, 0));
            var botW = o.MultiplyPoint3x4(new Vector3(0, 0.06f * k, 0));
            var inv = chest.inverse;
            Vector3 topL = inv.MultiplyPoint3x4(topW), botL = inv.MultiplyPoint3x4(botW);
            pts.Add(topL);
            // Nine samples run from above the shoulder (x 0.10k, y 0) across the front down to x
            // -0.15k, y -0.36k. z is the probed front surface plus 0.006k, or 0.11k without a
            // surface.
            for (int s = 0; s <= 8; s++)
            {
                float v = s / 8f;
                float x = Mathf.Lerp(0.10f, -0.15f, v) * k;
                float hy = Mathf.Lerp(0, -0.36f, v) * k;
                float rr = 0.11f * k;
                if (b.HasSurf)
                {
                    float f = b.Reach(chest, new Vector3(x, hy, 0), Vector3.forward, 0.03f * k);
                    if (!float.IsNaN(f)) rr = f + 0.006f * k;
                }
                if (s == 0)                                    // climb over the shoulder at the throat end
                {
                    float top = 0.03f * k;
                    if (b.HasSurf)
                    {
                        float f0 = b.Reach(chest, new Vector3(x, 0, 0), Vector3.up, 0.03f * k);
                        if (!float.IsNaN(f0)) top = f0 + 0.008f * k;
                    }
                    // Only the first sample adds this point on top of the shoulder at z 0, 0.008k
                    // above the probed surface, before the strap comes down the front.
                    pts.Add(new Vector3(x, top, 0));
                }
                pts.Add(new Vector3(x, hy, rr));
            }
            // The strap closes at the quiver's lower end on the back.
            pts.Add(botL);
            barM.Path(pts, (u) => 0.006f * k, cord, 5, false, capB: 0.35f);
            // Added under chest times the "quiver" tuning, the same frame the points were
            // converted into.
            d.Add("Spine2", "quiver", chest * FefGearTune.Get("quiver"), barM);
        }

        /// <summary>
        /// The first call stores a generator for the feather albedo under "wingfeather" and a
        /// 512×512 bump map built from FefWingModels.FeatherHeight. Each call returns a new
        /// material that refers to the texture by that name.
        /// </summary>
        private static GearMat WingMat()
        {
            if (!s_wingTex)
            {
                s_wingTex = true;
                GearTex.Custom["wingfeather"] = () => FefWingModels.Albedo("birdwing",
                    new Color(0.97f, 0.96f, 0.93f), new Color(0.84f, 0.78f, 0.66f));
                FefSurface.AddBump("wingfeather", 512, 512, 4f, FefWingModels.FeatherHeight);
            }
            return new GearMat(Color.white, 0, 0.3f, 0.03f, "wingfeather");
        }

        /// <summary>
        /// A side below zero is built inside an X mirror (scale -1, 1, 1) to make the left wing.
        /// The bird wing spans 0.78k, and open is passed through as the fold state. The first
        /// material slot is then replaced with the feather material.
        /// </summary>
        public static GearMesh WingBody(int side, float k, float open)
        {
            var m = new GearMesh();
            if (side < 0) m.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
            FefWingModels.Bird(m, 0.78f * k, 0.12f * k, 12, open);
            if (side < 0) m.Pop();
            if (m.Mats.Count > 0) m.Mats[0] = WingMat();
            return m;
        }

        /// <summary>
        /// Mirroring across the YZ plane (x becomes -x) turns rotation (x, y, z, w) into (x, -y,
        /// -z, w): a turn about X is kept, while turns about Y and Z reverse. For example,
        /// WingOpen's 10° yaw and -72° roll become -10° and +72° on the left.
        /// </summary>
        static Quaternion MirrorQ(Quaternion q, int side) =>
            side >= 0 ? q : new Quaternion(q.x, -q.y, -q.z, q.w);

        /// <summary>
        /// Builds a fully open wing and copies it into m at root, turned by WingOpen, mirrored for
        /// the side.
        /// </summary>
        public static void WingMesh(GearMesh m, int side, float k, Vector3 root)
        {
            m.Push(Matrix4x4.TRS(root, MirrorQ(WingOpen, side), Vector3.one));
            FefGearModels.Copy(WingBody(side, k, 1f), m);
            m.Pop();
        }

        /// <summary>
        /// WingsOn uses the folded pose for the body; previews use WingOpen through WingMesh.
        /// </summary>
        public static readonly Quaternion WingFold = Quaternion.Euler(-30, 0, -70);
        public static readonly Quaternion WingOpen = Quaternion.Euler(0, 10, -72);

        /// <summary>
        /// Mounts two folded wings on the back at a socket found by probing, then adds a bronze
        /// hinge collar and two leather straps as one harness mesh.
        /// </summary>
        public static void WingsOn(GearDesign d, GearBody b)
        {
            float k = b.K;
            Matrix4x4 chest = b.Chest();
            float sink = -0.12f * k;
            if (b.HasSurf)
            {
                // Probes backward from 0.12k below the chest. sink becomes the negated reach, so
                // the back surface, or -0.12k without a surface.
                float rr = b.Reach(chest, new Vector3(0, -0.12f * k, 0), Vector3.back, 0.05f * k);
                if (!float.IsNaN(rr)) sink = -rr;
            }
            var meta = new GearMesh();
            var o = chest * FairyRace.FefGearTune.Get("wings");
            for (int side = -1; side <= 1; side += 2)
            {
                // Sockets sit 0.045k either side of the spine, 0.10k down and 0.006k behind the
                // back surface.
                var sock = new Vector3(side * 0.045f * k, -0.10f * k, sink - 0.006f * k);
                d.Add("Spine2", "wings", o * Matrix4x4.TRS(sock, MirrorQ(WingFold, side), Vector3.one),
                    WingBody(side, k, 0));                 // hinge at the shoulder, plumes spanning away
                // Tags the piece just added by d.Add with its side.
                d.Pieces[d.Pieces.Count - 1].WingSide = side;
            }
            var brass = GearMat.Metal_(GearMat.Bronze, 0.6f);      // hinge collar forged into the back
            // The collar is revolved about -Z, so it sticks out of the back at the same height as
            // the sockets.
            meta.Lathe(new Vector3(0, -0.1f * k, sink - 0.01f * k), Vector3.back,
                new[] { new Vector2(0, 0), new Vector2(0.035f * k, 0), new Vector2(0.030f * k, 0.015f * k), new Vector2(0, 0.020f * k) }, brass, 16);
            var leather = GearMat.Leather(new Color(0.25f, 0.16f, 0.1f));
            for (int side = -1; side <= 1; side += 2)
            {
                var pts = new List<Vector3>();
                pts.Add(new Vector3(side * 0.030f * k, -0.10f * k, sink - 0.010f * k));
                for (int i = 0; i <= 6; i++)
                {
                    // The strap's x swells from 0.06k to 0.10k at mid-run via sin(tπ). Its height
                    // goes from -0.04k to -0.20k, lifted by up to 0.06k at the middle. Its z goes
                    // from the back (sink) to 0.10k at the front.
                    float t = i / 6f, x = side * Mathf.Lerp(0.06f, 0.10f, Mathf.Sin(t * Mathf.PI)) * k;
                    float hy = Mathf.Lerp(-0.04f, -0.20f, t) * k + Mathf.Sin(t * Mathf.PI) * 0.06f * k;
                    float sz = Mathf.Lerp(sink, 0.10f * k, t);
                    if (b.HasSurf)
                    {
                        var p2 = new Vector3(x, hy, 0);
                        // The first half (t < 0.5) probes upward and keeps the strap at least
                        // 0.008k above the shoulder. The second half probes forward from (x, hy,
                        // 0) and sets the strap 0.006k in front of the chest.
                        var dir = t < 0.5f ? Vector3.up : Vector3.forward;
                        float r2 = b.Reach(chest, t < 0.5f ? new Vector3(x, 0, sz) : p2, dir, 0.03f * k);
                        if (!float.IsNaN(r2)) { if (t < 0.5f) hy = Mathf.Max(hy, r2 + 0.008f * k); else sz = r2 + 0.006f * k; }
                    }
                    pts.Add(new Vector3(x, hy, sz));
                }
                meta.Path(pts, (u) => 0.006f * k, leather, 5, false, capB: 0.35f);
            }
            // The collar and both straps go in as one piece under the chest-and-tuning frame o,
            // named like the wings.
            d.Add("Spine2", "wings", o, meta);
        }
    }
}
