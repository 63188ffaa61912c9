using UnityEngine;
using System;
using System.Collections.Generic;

namespace FairyRace
{
    // Procedural worn models for the magic gear, each piece moulded to the wearer's own body.
    public static class FefGearModels
    {
        static bool s_init, s_show;

        // prefab/item -> id, also accepting the FEF_SRD_ and FEF_ARM_ prefixed names.
        public static string IdFor(string prefab)
        {
            // Null prefab gives null. Both prefixes are eight characters long, so Substring(8)
            // strips exactly the prefix.
            if (prefab == null) return null;
            if (prefab.StartsWith("FEF_SRD_")) prefab = prefab.Substring(8);
            else if (prefab.StartsWith("FEF_ARM_")) prefab = prefab.Substring(8);
            // These prefab names map to ids that differ from the prefab; any other name is its own
            // id if it has a slot.
            switch (prefab)
            {
                case "FEF_BootsOfStriding": return "BootsStriding";
                case "FEF_CloakOfElvenkind": return "CloakElvenkind";
                case "FEF_RingOfFeatherFalling": return "RingFeatherFalling";
                case "FEF_BagOfHolding": return "BagOfHolding";
            }
            // Init must run before Slots is read, because Slots stays empty until then.
            Init();
            return Slots.ContainsKey(prefab) ? prefab : null;
        }

        public static bool Has(string id)
        {
            Init();
            return id != null && Slots.ContainsKey(id);
        }

        // Armoury helms follow their own rule; a few magic helms hide the hair like a hat.
        public static ItemDrop.ItemData.HelmetHairType HideHair(string id)
        {
            // Armoury helm ids are checked first, so their own hair rule wins over the list below.
            if (FefArmoryModels.IsHelm(id))
                return FefArmoryModels.HelmHair(id);
            switch (id)
            {
                case "HelmBrilliance": case "HatDisguise": case "HelmTelepathy":
                    return ItemDrop.ItemData.HelmetHairType.HiddenHat;
                default:
                    return ItemDrop.ItemData.HelmetHairType.Default;
            }
        }

        static void Init()
        {
            // Runs once, on the first call to any entry point. s_init is set before filling, so a
            // failing step will not be retried.
            if (s_init) return;
            s_init = true;
            foreach (var k in new[] { "BootsSpeed", "BootsElvenkind", "BootsWinterlands", "BootsLevitation", "WingedBoots",
                "SlippersSpiderClimbing", "BootsStriding" })
                Slots[k] = GearSlot.Feet;
            foreach (var k in new[] { "BeltHillGiant", "BeltFrostGiant", "BeltFireGiant", "BeltStormGiant", "BeltDwarvenkind" })
                Slots[k] = GearSlot.Waist;
            foreach (var k in new[] { "GauntletsOgrePower", "GlovesMissileSnaring", "GlovesSwimmingClimbing" })
                Slots[k] = GearSlot.Hands;
            foreach (var k in new[] { "BracersArchery", "BracersDefense" })
                Slots[k] = GearSlot.Forearms;
            foreach (var k in new[] { "RingProtection", "RingRegeneration", "RingFireResistance", "RingColdResistance",
                "RingLightningResistance", "RingPoisonResistance", "RingNecroticResistance", "RingFreeAction", "RingEvasion",
                "RingJumping", "RingSwimming", "RingWarmth", "RingMindShielding", "RingFeatherFalling", "RingInvisibility",
                "RingWaterWalking", "RingRam", "RingSpellStoring" })
                Slots[k] = GearSlot.Ring;
            foreach (var k in new[] { "AmuletHealth", "AmuletProofDetection", "PeriaptHealth", "PeriaptProofPoison",
                "PeriaptWoundClosure", "BroochShielding", "StoneGoodLuck", "ScarabProtection", "NecklaceAdaptation" })
                Slots[k] = GearSlot.Neck;
            foreach (var k in new[] { "HeadbandIntellect", "HelmBrilliance", "GogglesNight", "CircletWisdom", "EyesEagle",
                "HelmTelepathy", "CircletBlasting", "HatDisguise" })
                Slots[k] = GearSlot.Head;
            // Capes, held items, ioun stones and quivers take their id lists from other classes,
            // so those lists must be ready before the first call.
            foreach (var k in FefGearCape.Ids) Slots[k] = GearSlot.Back;
            foreach (var k in FefGearItems.Held) Slots[k] = GearSlot.Held;
            foreach (var k in FefGearItems.Ioun) Slots[k] = GearSlot.Ioun;
            foreach (var k in FefGearItems.Quivers) Slots[k] = GearSlot.Quiver;
            Slots["BagOfHolding"] = GearSlot.Pouch;
            Slots["WingsFlying"] = GearSlot.Wings;
            // The armoury sets: chest, legs and helm per set.
            foreach (var set in FefArmoryModels.Sets)
            {
                Slots[set + "Chest"] = GearSlot.Chest;
                Slots[set + "Legs"] = GearSlot.Legs;
                Slots[set + "Helm"] = GearSlot.Head;
            }

            // Boot styles.
            var leather = GearMat.Leather(new Color(0.12f, 0.09f, 0.07f));
            s_boots["BootsSpeed"] = new BootStyle
            {
                Main = GearMat.Leather(new Color(0.52f, 0.16f, 0.09f)),
                Sole = leather,
                Trim = GearMat.Metal_(GearMat.Gold, 0.65f),
                Shaft = 0.55f, Pointy = 0.2f, Heel = 0.02f, Bolt = true, Buckle = true,
                Accent = GearMat.Shine(new Color(1f, 0.85f, 0.4f), 0.6f),
            };
            s_boots["BootsElvenkind"] = new BootStyle
            {
                Main = GearMat.Suede(new Color(0.24f, 0.4f, 0.22f)),
                Sole = GearMat.Suede(new Color(0.17f, 0.24f, 0.13f)),
                Trim = GearMat.Suede(new Color(0.42f, 0.55f, 0.3f)),
                Shaft = 0.78f, Pointy = 0.85f, Curl = 1f, FoldCuff = true, Flare = 0.25f,
            };
            s_boots["BootsWinterlands"] = new BootStyle
            {
                Main = GearMat.Leather(new Color(0.4f, 0.27f, 0.17f)),
                Sole = GearMat.Leather(new Color(0.15f, 0.12f, 0.1f)),
                Trim = GearMat.Fur(new Color(0.92f, 0.9f, 0.86f)),
                Shaft = 0.7f, Pointy = 0f, Heel = 0.01f, FurCuff = true, Spikes = true,
                Laces = true, Lace = GearMat.Leather(new Color(0.2f, 0.13f, 0.08f)), Flare = 0.15f,
                Accent = GearMat.Gem(new Color(0.55f, 0.85f, 1f), 0.5f),
            };
            s_boots["BootsLevitation"] = new BootStyle
            {
                Main = GearMat.Leather(new Color(0.18f, 0.18f, 0.38f)),
                Sole = GearMat.Shine(new Color(0.6f, 0.82f, 1f), 0.9f),
                Trim = GearMat.Metal_(GearMat.Silver, 0.65f),
                Shaft = 0.62f, Pointy = 0.35f, RuneRing = true, Straps = true,
                Accent = GearMat.Shine(new Color(0.6f, 0.82f, 1f), 1.4f),
            };
            s_boots["WingedBoots"] = new BootStyle
            {
                Main = GearMat.Leather(new Color(0.62f, 0.45f, 0.26f)),
                Sole = leather,
                Trim = GearMat.Metal_(GearMat.Bronze, 0.65f),
                Shaft = 0.32f, Pointy = 0.25f, Wings = true, Straps = true,
                Accent = new GearMat(new Color(0.97f, 0.96f, 0.92f), 0f, 0.3f, 0.05f, null),
            };
            s_boots["SlippersSpiderClimbing"] = new BootStyle
            {   // crimson webbing over black leather
                Main = new GearMat(new Color(0.62f, 0.1f, 0.13f), 0f, 0.35f, 0f, "web"),
                Sole = GearMat.Leather(GearMat.Black),
                Trim = GearMat.Leather(GearMat.Black),
                Shaft = 0.035f, Pointy = 0.45f, SpiderLegs = true,
            };
            s_boots["BootsStriding"] = new BootStyle
            {
                Main = GearMat.Leather(new Color(0.46f, 0.47f, 0.36f)),
                Sole = leather,
                Trim = GearMat.Metal_(GearMat.Steel, 0.65f),
                Shaft = 0.48f, Pointy = 0.15f, Heel = 0.015f, Spring = true, Laces = true,
                Accent = GearMat.Leather(new Color(0.7f, 0.6f, 0.38f)),
            };

            // Custom textures are registered by key; "web" is the Main texture key used by
            // SlippersSpiderClimbing.
            GearTex.Custom["web"] = WebTex;
            GearTex.Custom["mail"] = FefArmoryModels.MailTex;
            GearTex.Custom["quilt"] = FefArmoryModels.QuiltTex;
        }

        // ----- The pieces --------------------------------------------------------------------

        /// <summary>The gear, built for the given body.</summary>
        public static GearDesign Design(string id, GearBody b)
        {
            Init();
            GearSlot slot;
            // An unknown id gives null rather than an empty design.
            if (!Slots.TryGetValue(id, out slot)) return null;
            var d = new GearDesign { Id = id };

            switch (slot)
            {
                // Feet, hands and forearms are built twice: i == 0 is the left side and i == 1 the
                // right.
                case GearSlot.Feet:
                    for (int i = 0; i < 2; i++)
                        Boot(d, b, s_boots[id], i == 0);
                    break;
                case GearSlot.Waist:
                    Belt(d, b, id);
                    break;
                case GearSlot.Hands:
                    for (int i = 0; i < 2; i++)
                        Glove(d, b, id, i == 0);
                    break;
                case GearSlot.Forearms:
                    for (int i = 0; i < 2; i++)
                        Bracer(d, b, id, i == 0);
                    break;
                case GearSlot.Ring:
                    RingOn(d, b, id);
                    break;
                case GearSlot.Neck:
                    Neck(d, b, id);
                    break;
                case GearSlot.Head:
                    HeadGear(d, b, id);
                    break;
                case GearSlot.Back:
                    FefGearCape.Design(d, b, id);
                    break;
                case GearSlot.Pouch:
                    FefGearItems.PouchOn(d, b);
                    break;
                case GearSlot.Ioun:
                    FefGearItems.IounOn(d, b, id);
                    break;
                case GearSlot.Quiver:
                    FefGearItems.QuiverOn(d, b, id);
                    break;
                case GearSlot.Wings:
                    FefGearItems.WingsOn(d, b);
                    break;
                case GearSlot.Chest:
                    FefArmoryModels.Chest(d, b, id);
                    break;
                case GearSlot.Legs:
                    FefArmoryModels.Legs(d, b, id);
                    break;
            }
            return d;
        }

        /// <summary>Builds a piece on the reference body and poses it for a preview or an icon.</summary>
        public static GearMesh Show(string id, bool forIcon)
        {
            Init();
            GearSlot slot;
            if (!Slots.TryGetValue(id, out slot)) return null;
            // Held, ioun, quiver, pouch and wings are shown by their own module; this range test
            // relies on those enum members lying between Held and Wings in declaration order.
            if ((int)slot >= (int)GearSlot.Held && (int)slot <= (int)GearSlot.Wings)
                return FefGearItems.Show(id, slot, forIcon);
            var b = GearBody.Reference();

            // Design reads s_show to enlarge buckles, pendants and chains for a preview; the
            // finally resets it so a throwing build cannot leave later worn pieces enlarged.
            s_show = forIcon;
            GearDesign d;
            try { d = Design(id, b); }
            finally { s_show = false; }
            var m = new GearMesh();
            Vector3 anchor; Quaternion rot; float magnify = 1f;
            switch (slot)
            {
                case GearSlot.Feet:
                    anchor = new Vector3(0f, 0.25f, 0.02f);
                    rot = Quaternion.Euler(8f, -62f, 0f);
                    break;
                case GearSlot.Waist:
                    anchor = b.Waist().GetColumn(3);
                    rot = Quaternion.Euler(52f, 0f, 0f);
                    break;
                case GearSlot.Hands:
                    anchor = b.P("RightHand") + new Vector3(0.05f, 0, 0);
                    rot = Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(90f, 0f, 0f);
                    break;
                case GearSlot.Forearms:
                    anchor = (b.P("RightHand") + b.P("RightForeArm")) * 0.5f;
                    rot = Quaternion.Euler(0f, 0f, 35f) * Quaternion.Euler(62f, 0f, 0f);
                    break;
                case GearSlot.Ring:
                    anchor = (b.P("RightHandRing1") + b.P("RightHandRing2")) * 0.5f;
                    rot = Quaternion.Euler(-35f, 0f, 0f) * Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(0f, -90f, 0f);
                    magnify = forIcon ? 1f : 3f;
                    break;
                case GearSlot.Neck:
                    anchor = b.P("Neck") + new Vector3(0, -0.07f, 0.04f);
                    rot = Quaternion.Euler(-10f, 0f, 0f);
                    magnify = forIcon ? 1f : 1.6f;
                    break;
                case GearSlot.Head:
                    anchor = b.P("Head") + new Vector3(0, 0.09f, 0.02f);
                    rot = Quaternion.Euler(12f, -28f, 0f);
                    break;
                case GearSlot.Chest:
                    anchor = (b.P("Spine1") + b.P("Spine2")) * 0.5f;
                    rot = Quaternion.Euler(6f, -24f, 0f);
                    break;
                case GearSlot.Legs:
                    anchor = (b.P("LeftLeg") + b.P("RightLeg")) * 0.5f + new Vector3(0, 0.05f, 0);
                    rot = Quaternion.Euler(4f, -24f, 0f);
                    break;
                default:
                    anchor = b.P("Spine1");
                    rot = Quaternion.Euler(0, 180f, 0);
                    break;
            }
            // Rings skip the slot anchor and rotation: every piece is expressed relative to the
            // first piece's frame, so the ring's position on the hand drops out and only the fixed
            // tilt and magnify remain.
            if (slot == GearSlot.Ring && d.Pieces.Count > 0)
            {
                // Everything relative to the first piece's frame, so the parts stay together.
                var wrist = d.Pieces[0].Frame;
                m.Push(Matrix4x4.Scale(Vector3.one * magnify) * Matrix4x4.Rotate(Quaternion.Euler(32f, -18f, 0)));
                foreach (var p in d.Pieces)
                {
                    m.Push(wrist.inverse * p.Frame);
                    Copy(p.Mesh, m);
                    m.Pop();
                }
                m.Pop();
                return m;
            }
            // Order is right to left: move the anchor to the origin, rotate, then magnify, so the
            // preview turns and scales about the anchor.
            m.Push(Matrix4x4.Scale(Vector3.one * magnify) * Matrix4x4.Rotate(rot) * Matrix4x4.Translate(-anchor));
            foreach (var p in d.Pieces)
            {
                // Only the right glove is shown; the left one is a mirror and would overlap it.
                if (slot == GearSlot.Hands && p.Bone.StartsWith("Left")) continue;
                // A cape piece on the head bone is left out of the preview.
                if (slot == GearSlot.Back && p.Bone == "Head") continue;
                if (slot == GearSlot.Forearms)
                {
                    // Bracers show the right one twice, shifted 3 cm sideways and 6 cm in depth
                    // each way, instead of the mirrored left one.
                    if (p.Bone.StartsWith("Left")) continue;
                    // Two side by side, so the set reads as a pair.
                    m.Push(Matrix4x4.Translate(new Vector3(0.03f, 0, 0.06f)) * p.Frame);
                    Copy(p.Mesh, m);
                    m.Pop();
                    // This push is popped by the shared Copy and Pop below, which draw the second
                    // copy.
                    m.Push(Matrix4x4.Translate(new Vector3(-0.03f, 0, -0.06f)) * p.Frame);
                }
                else
                {
                    // The left boot is pushed 10 cm sideways and 12 cm forward so the pair do not
                    // overlap in the preview.
                    if (slot == GearSlot.Feet && p.Bone.StartsWith("Left"))
                        m.Push(Matrix4x4.Translate(new Vector3(0.1f, 0, 0.12f)) * p.Frame);
                    else
                        m.Push(p.Frame);
                }
                Copy(p.Mesh, m);
                m.Pop();
            }
            // Cape cloth is drawn inside the same transform as the pieces.
            if (d.Cape != null) FefGearCape.ShowCloth(d.Cape, b, m);
            m.Pop();
            return m;
        }

        public static void Copy(GearMesh src, GearMesh dst)
        {
            // A null source adds nothing.
            if (src == null) return;
            // map turns source vertex indices into destination indices, so triangles can be
            // rebuilt under dst's current transform and submeshes.
            var map = new int[src.V.Count];
            for (int i = 0; i < src.V.Count; i++)
                map[i] = dst.Vert(src.V[i], src.N[i], src.UV[i]);
            for (int s = 0; s < src.T.Count; s++)
            {
                // Submeshes are matched by material, so source parts that share a material end up
                // in one destination submesh.
                int sub = dst.Sub(src.Mats[s]);
                var t = src.T[s];
                // A trailing one or two indices that do not make a full triangle are ignored.
                for (int i = 0; i + 2 < t.Count; i += 3)
                    dst.Tri(sub, map[t[i]], map[t[i + 1]], map[t[i + 2]]);
            }
        }

        // ----- Feet --------------------------------------------------------------------------

        // Foot-local, origin at the ankle, +Z toward the toes.
        static void Boot(GearDesign d, GearBody b, BootStyle st, bool left)
        {
            // All lengths are scaled by k, the body's size factor.
            float k = b.K;
            string side = b.Side(left);
            var foot = b.Foot(left);
            var inv = foot.inverse;
            var toe = inv.MultiplyPoint3x4(b.P(side + "ToeBase"));
            // The foot length is at least 5 cm times k, even when the toe lies behind the ankle.
            float len = Mathf.Max(0.05f * k, toe.z);
            float sole = toe.y - 0.032f * k;
            // top is the toe end of the boot in +Z. With no surface, len 0.1 and Pointy 0.5 at k 1
            // give 0.155 + 0.01 = 0.165.
            float top = len * 1.55f + 0.02f * k * st.Pointy;
            float half = 0.075f * k;
            float cx = 1f, cz = 1f;
            // With a surface, rays measure the foot; each measurement that misses (NaN) keeps the
            // default above.
            if (b.HasSurf)
            {
                float f = b.Reach(foot, new Vector3(0f, -0.04f * k, len * 0.5f),
                    Vector3.down, 0.06f * k, 0.98f, float.MaxValue);
                // Sole height comes from a downward ray started 4 cm below the ankle, less 3 mm so
                // the sole sits under the skin.
                if (!float.IsNaN(f)) sole = -0.04f * k - f - 0.003f * k;
                float t = b.Reach(foot, new Vector3(0f, sole + 0.03f * k, len),
                    Vector3.forward, 0.05f * k, 0.99f, float.MaxValue);
                if (!float.IsNaN(t)) top = len + t + 0.01f * k + 0.025f * k * st.Pointy;
                float bk = b.Reach(foot, new Vector3(0f, sole + 0.05f * k, 0f),
                    Vector3.back, 0.05f * k, 0.98f, float.MaxValue);
                // The heel half-depth is kept between 4 cm and 20 cm times k.
                if (!float.IsNaN(bk)) half = Mathf.Clamp(bk + 0.008f * k, 0.04f * k, 0.2f * k);
                // Width across the instep and height over it scale the boot to the foot.
                if (b.Section(GearBody.AlongZ(foot), Mathf.Lerp(-half, top, 0.7f),
                    0.03f * k, 0.12f * k, out _, out float t2, out _, new Vector3(0f, 0f, -(sole + 0.04f * k))))
                    cx = Mathf.Clamp((t2 + 0.007f * k) / (0.054f * k), 0.8f, 2.4f);
                float h = b.Reach(foot, new Vector3(0f, sole, Mathf.Lerp(-half, top, 0.55f)),
                    Vector3.up, 0.03f * k, 0.97f, -sole - 0.01f * k);
                // cz does the same for height over the instep against a 68 mm base.
                if (!float.IsNaN(h)) cz = Mathf.Clamp((h + 0.008f * k) / (0.068f * k), 0.8f, 2.4f);
            }
            var fix = FefGearTune.Get("foot");
            var fm = new GearMesh();
            // The left boot is the right one mirrored in X. This push is never popped; it must
            // stay on for the whole mesh.
            if (left) fm.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
            // Scaled about the sole level.
            fm.Push(Matrix4x4.Translate(new Vector3(0, sole, 0))
                * Matrix4x4.Scale(new Vector3(cx, cz, 1)) * Matrix4x4.Translate(new Vector3(0, -sole, 0)));
            BootFoot(fm, st, k, top, sole, half);
            d.Add(side + "Foot", "foot", foot * fix, fm);

            // Below a Shaft of 0.01 no shaft is built; SlippersSpiderClimbing at 0.035 still gets
            // a short one.
            if (st.Shaft > 0.01f)
            {
                var shin = b.Shin(left);
                float len2 = (b.P(side + "Leg") - b.P(side + "Foot")).magnitude;
                var sm = new GearMesh();
                if (left) sm.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
                Func<float, Vector4?> fit = null;
                string other = b.Side(!left);
                if (b.HasSurf)
                {
                    // The fit samples the leg section at height y in shin space. The other leg's
                    // foot-to-knee line is passed to Section along with the sampling height.
                    fit = y =>
                    {
                        // The sample height is never below 7 cm times k, so the lowest rings take
                        // the section above the ankle.
                        float yy = Mathf.Max(y, 0.07f * k);
                        var bi = shin.inverse;
                        var ownq = bi.MultiplyPoint3x4(b.P(other + "Foot"));
                        var bodyq = bi.MultiplyPoint3x4(b.P(other + "Leg"));
                        // When the other leg is level in shin Y, its foot point is used instead of
                        // interpolating, which avoids dividing by zero.
                        var yb = Mathf.Abs(bodyq.y - ownq.y) > 1e-4f
                            ? Vector3.Lerp(ownq, bodyq, (yy - ownq.y) / (bodyq.y - ownq.y)) : ownq;
                        if (!b.Section(shin, yy, 0.02f * k, 0.15f * k, out var c, out float rx, out float rz,
                            new Vector3(0f, yy, 0f), yb))
                            return null;
                        float pad = 0.007f * k;
                        // x is negated on the left, because the mesh is mirrored in X there.
                        return new Vector4(left ? -c.x : c.x, c.z, rx + pad, rz + pad);
                    };
                }
                // Shaft height is Shaft times the knee-to-ankle length, and at least 3 cm times k.
                BootShaft(sm, st, k, Mathf.Max(0.03f * k, len2 * st.Shaft), fit);
                d.Add(side + "Leg", "shin", shin * FefGearTune.Get("shin"), sm);
            }
        }

        // +Z forward: a lofted upper over a flat sole, plus the style's extras.
        static void BootFoot(GearMesh m, BootStyle st, float k, float len, float sole, float heel)
        {
            float hi = st.Heel * k;
            float endSag = -0.006f * k;
            float[] us = { 0, 0.1f, 0.24f, 0.4f, 0.55f, 0.7f, 0.82f, 0.92f, 1f };
            var rings = new List<GearMesh.Ring>();
            var pts = new List<Vector2>();
            for (int j = 0; j < us.Length; j++)
            {
                float u = us[j];
                // z runs from -heel (the back) to len (the toe tip) as u goes from 0 to 1.
                float z = Mathf.Lerp(-heel, len, u);
                // The lower edge of each ring comes in three pieces: down from the heel to just
                // below the ankle by u 0.28, up to the instep by u 0.78, then to a toe height that
                // drops as Pointy grows.
                float base_ = u < 0.28f ? Mathf.Lerp(sole + 0.08f * k + hi, endSag, Mathf.SmoothStep(0f, 1f, u / 0.28f))
                                        : u < 0.78f ? Mathf.Lerp(endSag, sole + 0.052f * k + hi * 0.3f, Mathf.SmoothStep(0f, 1f, (u - 0.28f) / 0.5f))
                                        : Mathf.Lerp(sole + 0.052f * k + hi * 0.3f, sole + Mathf.Lerp(0.034f, 0.022f, st.Pointy) * k, Mathf.Pow((u - 0.78f) / 0.22f, 1.6f));
                // The sole edge is raised by the heel height up to u 0.35, then eases down to no
                // lift by u 0.6.
                float y = sole + 0.012f * k + (u < 0.35f ? hi : hi * Mathf.Clamp01(1f - (u - 0.35f) / 0.25f));
                // Half-width (local X): swells under the instep, then tapers to the toe.
                float hw = u < 0.3f ? Mathf.Lerp(0.038f, 0.047f, u / 0.3f)
                         : u < 0.72f ? Mathf.Lerp(0.047f, 0.054f, (u - 0.3f) / 0.42f)
                         : Mathf.Lerp(0.054f, Mathf.Lerp(0.034f, 0.008f, st.Pointy), Mathf.Pow((u - 0.72f) / 0.28f, 1.8f));
                hw *= k;
                // ry is the half-height between the two edges, at least 4 mm times k, so the loft
                // never collapses flat.
                float yc = (base_ + y) * 0.5f, ry = Mathf.Max(0.004f * k, (base_ - y) * 0.5f);
                // The last ring is pinched (ry times 0.55, hw times 0.6) so the toe closes round.
                if (u >= 0.999f) { ry = Mathf.Max(0.003f * k, ry * 0.55f); hw *= 0.6f; }
                float lift = u > 0.5f ? -0.004f * k * (u - 0.5f) * 2f : 0f;
                rings.Add(new GearMesh.Ring(new Vector3(lift, yc, z), Vector3.right * hw, Vector3.up * ry));
                // Each outline point is (z, half-width + 4 mm times k). The sole plate uses these,
                // so it sticks out slightly past the upper.
                pts.Add(new Vector2(z, hw + 0.004f * k));
            }
            m.Loft(rings, st.Main, 14, true, true);
            // Flat sole following the upper's outline.
            var under = new List<Vector2>();
            // The sole outline runs up the right side and back down the left, mirrored in X, so it
            // forms one closed polygon.
            for (int i = 0; i < pts.Count; i++) under.Add(new Vector2(pts[i].y, pts[i].x));
            for (int i = pts.Count - 1; i >= 0; i--) under.Add(new Vector2(-pts[i].y, pts[i].x));
            float sh = 0.014f * k;
            m.Plate(under, new Vector3(0f, sole + sh * 0.5f, 0f),
                Vector3.right, Vector3.forward, sh, st.Sole, false);
            // The heel block is only added when the style has a heel height.
            if (st.Heel > 0)
                m.Box(new Vector3(0f, sole + sh + hi * 0.5f, -heel * 0.55f),
                    new Vector3(0.06f * k, hi + 0.002f, 0.05f * k), st.Sole);
            if (st.Curl > 0)
            {
                // The toe rises and curls over.
                var o = new Vector3(-0.004f * k, sole + 0.02f * k, len);
                var arc = new List<Vector3>();
                for (int i = 0; i <= 6; i++)
                {
                    // The arc covers 0.9 of a half turn, so the curl stops short of meeting the
                    // toe again.
                    float a = i / 6f * Mathf.PI * 0.9f;
                    arc.Add(o + new Vector3(0, (1 - Mathf.Cos(a)) * 0.022f * k, Mathf.Sin(a) * 0.022f * k));
                }
                m.Path(arc, u => Mathf.Lerp(0.006f, 0.0025f, u) * k, st.Main, 8, true);
            }
            if (st.Spikes)
            {
                // Sole studs: small iron cones, sharp down.
                for (int i = 0; i < 6; i++)
                {
                    float z = Mathf.Lerp(-heel * 0.6f, len * 0.75f, i / 5f);
                    // Studs alternate left and right, 22 mm times k off centre, from the heel to
                    // three quarters of the way to the toe.
                    float x = (i % 2 == 0 ? 1 : -1) * 0.022f * k;
                    m.Tube(new Vector3(x, sole + 0.002f, z), new Vector3(x, sole - 0.012f * k, z), 0.005f * k, 0.0008f, GearMat.Metal_(GearMat.Iron, 0.5f), 6, true);
                }
            }
            if (st.Spring)
            {
                // A coil rising behind the heel.
                var h = new Vector3(0f, sole + 0.02f * k, -heel - 0.008f * k);
                var coil = new List<Vector3>();
                const int N = 40;
                const int turns = 4;
                const float amp = 0.011f;
                float rise = 0.07f * k;
                float r = amp * k;
                for (int j = 0; j <= N; j++)
                {
                    // 40 samples over 4 turns give 10 samples per turn. The coil is squashed to
                    // 0.7 in Z so it fits behind the heel.
                    float a = (float)j / N * Mathf.PI * 2f * turns;
                    coil.Add(h + new Vector3(Mathf.Cos(a) * r, rise * j / N, Mathf.Sin(a) * r * 0.7f));
                }
                m.Path(coil, u => 0.0022f * k, st.Trim, 6, true);
            }
            if (st.Wings)
            {
                // Swept plumes at the heel.
                var plume = st.Accent ?? GearMat.Cloth(Color.white, "weave");
                m.Wing(new Vector3(0.05f * k, 0.01f * k, -0.035f * k), new Vector3(0.12f, 0.6f, -0.79f), new Vector3(0.06f, 0.79f, 0.6f), 0.14f * k, 0.09f * k, 6, 0.004f * k, plume);
                m.Wing(new Vector3(0.052f * k, -0.008f * k, -0.04f * k), new Vector3(0.14f, 0.22f, -0.97f), new Vector3(0.05f, 0.97f, 0.22f), 0.105f * k, 0.065f * k, 5, 0.004f * k, plume);
                m.Wing(new Vector3(-0.048f * k, 0.01f * k, -0.035f * k), new Vector3(-0.12f, 0.55f, -0.83f), new Vector3(-0.06f, 0.83f, 0.55f), 0.09f * k, 0.06f * k, 4, 0.004f * k, plume);
            }
            if (st.SpiderLegs)
            {
                // Three bent legs per side, reaching down past the sole.
                for (int side = -1; side <= 1; side += 2)
                    for (int i = 0; i < 3; i++)
                    {
                        // Three legs per side go from near the heel to 60% of the foot length.
                        float z = Mathf.Lerp(-heel * 0.3f, len * 0.6f, i / 2f);
                        var at = new Vector3(side * 0.046f * k, sole + 0.02f * k, z);
                        var leg = new List<Vector3>
                        {
                            at,
                            at + new Vector3(side * 0.014f * k, 0.008f * k, 0),
                            at + new Vector3(side * 0.024f * k, -0.006f * k, 0.004f * k),
                            at + new Vector3(side * 0.028f * k, -0.02f * k, 0.008f * k),
                        };
                        m.Path(leg, u => Mathf.Lerp(0.0028f, 0.0012f, u) * k, st.Trim, 5, true);
                    }
            }
            if (st.Buckle)
            {
                var bk = new Vector3(0, sole + 0.05f * k, len * 0.25f);
                // The strap runs half a turn over the instep, with a trim box on the outer end.
                m.Torus(bk, Vector3.right * 0.047f * k, Vector3.up * 0.042f * k, 0.004f * k, st.Sole, 20, 6, 0, Mathf.PI, 1.8f);
                m.Box(bk + new Vector3(0.046f * k, 0.01f * k, 0), new Vector3(0.005f * k, 0.018f * k, 0.016f * k), st.Trim);
            }
        }

        // The boot's shaft up the shin, +Z forward. The optional fit returns (x, z, rx, rz) of the
        // measured leg section at a height, and the shaft is kept at least that wide.
        static void BootShaft(GearMesh m, BootStyle st, float k, float h, Func<float, Vector4?> fit = null)
        {
            int n = 6;
            var rings = new List<GearMesh.Ring>();
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                float y = Mathf.Lerp(-0.028f * k, h, u);
                // Tighter under the ankle, looser above it.
                float belly = Mathf.Sin(Mathf.Clamp01(y / Mathf.Max(0.05f, 0.35f * k)) * Mathf.PI * 0.5f);
                float rx = (0.046f + 0.012f * belly) * k * (1f + st.Flare * u * u);
                float rz = (0.05f + 0.016f * belly) * k * (1f + st.Flare * u * u);
                // When the fit returns a section, the ring centres on the measured leg and is
                // never narrower than the default radii; without one the ring is set back slightly
                // behind the shin.
                Vector4? f = fit?.Invoke(y);
                if (f.HasValue)
                {
                    // Flare widens the top with u², so the opening flares while the ankle does
                    // not.
                    float mul = 1f + st.Flare * u * u;
                    rings.Add(new GearMesh.Ring(new Vector3(f.Value.x, y, f.Value.y),
                        Vector3.right * Mathf.Max(rx, f.Value.z * mul),
                        Vector3.forward * Mathf.Max(rz, f.Value.w * mul)));
                }
                else rings.Add(new GearMesh.Ring(new Vector3(0, y, -0.006f * k - 0.006f * k * belly), Vector3.right * rx, Vector3.forward * rz));
            }
            m.Loft(rings, st.Main, 16, false, false);
            var top = rings[n];
            // Inner lip at the opening, and a trim rim.
            var under = new GearMesh.Ring(top.C - Vector3.up * 0.02f * k, top.X * 0.88f, top.Y * 0.88f);
            m.Loft(new[] { under, new GearMesh.Ring(top.C, top.X * 0.88f, top.Y * 0.88f) }, st.Main, 16, false, false, 0f, Mathf.PI * 2f, true);
            // The rim uses Main when Trim is fur, so there is no fur edge on top of the fur cuff.
            m.Torus(top.C, top.X * 0.94f, top.Y * 0.94f, 0.005f * k, st.Trim.Tex == "fur" ? st.Main : st.Trim, 24, 6);

            if (st.FurCuff)
            {
                // Fur rolls at the top and one lower down.
                m.Torus(top.C - Vector3.up * 0.01f * k, top.X * 1.08f, top.Y * 1.08f, 0.018f * k, st.Trim, 24, 8, 0, Mathf.PI * 2f, 1.3f);
                m.Torus(top.C - Vector3.up * 0.028f * k, top.X * 1.04f, top.Y * 1.04f, 0.013f * k, st.Trim, 24, 8);
                var hi = rings[1];
                m.Torus(hi.C, hi.X * 1.12f, hi.Y * 1.12f, 0.011f * k, st.Trim, 24, 8);
                // Fur-cuffed boots carry the accent gem on the front, below the top roll.
                if (st.Accent.HasValue)
                    m.Gem(new Vector3(0, top.C.y - 0.03f * k, top.C.z + top.Y.magnitude * 1.1f + 0.016f * k),
                        Vector3.forward, 0.008f * k, st.Accent.Value, 6, 0.45f, 0.9f, 0.55f, 1f);
            }

            if (st.FoldCuff)
            {
                // Rounded tongues turned over around the top.
                const int folds = 7;
                for (int p = 0; p < folds; p++)
                {
                    // Seven tongues spread round the top, offset by 0.3 rad so none sits exactly
                    // on the front.
                    float a = 2f * Mathf.PI * p / folds + 0.3f;
                    var axis = top.X.normalized * Mathf.Cos(a) * top.X.magnitude
                             + top.Y.normalized * Mathf.Sin(a) * top.Y.magnitude;
                    var outward = axis.normalized;
                    var org = top.C + axis * 1.08f - Vector3.up * 0.022f * k;
                    var pts = new List<Vector2>();
                    const int cs = 10;
                    // The tongue outline runs down the right side and back up the left, each a
                    // half sine 13 mm wide, giving a rounded 5 cm tongue.
                    for (int i = 0; i <= cs; i++)
                    {
                        float v = (float)i / cs, r = Mathf.Sin(v * Mathf.PI) * 0.013f * k;
                        pts.Add(new Vector2(r, -v * 0.05f * k));
                    }
                    for (int i = cs - 1; i >= 1; i--)
                    {
                        float v = (float)i / cs, r = Mathf.Sin(v * Mathf.PI) * 0.013f * k;
                        pts.Add(new Vector2(-r, -v * 0.05f * k));
                    }
                    var side = Vector3.Cross(Vector3.up, outward).normalized;
                    var downhill = (Vector3.up * 0.95f - outward * 0.3f).normalized;
                    m.Plate(pts, org + downhill * 0.022f * k, side, downhill,
                        0.003f * k, st.Trim, false);
                }
            }

            if (st.Laces)
            {
                // Zig-zag lacing up the front.
                var pts = new List<Vector3>();
                int lrSteps = 6;
                // 13 lace points alternate sides. Each picks the nearest shaft ring for its width
                // and depth, and they stop at 92% of the shaft height.
                for (int i = 0; i <= lrSteps * 2; i++)
                {
                    float u = (float)i / (lrSteps * 2);
                    var rr = rings[Mathf.Clamp(Mathf.RoundToInt(u * n), 0, n)];
                    float x = (i % 2 == 0 ? 1 : -1) * rr.X.magnitude * 0.45f;
                    pts.Add(new Vector3(x, Mathf.Lerp(0f, h * 0.92f, u), rr.C.z + rr.Y.magnitude * 0.93f + 0.003f * k));
                }
                // Lace material falls back to Accent, then to Trim.
                m.Path(pts, u => 0.0024f * k, st.Lace ?? st.Accent ?? st.Trim, 5, true);
            }
            if (st.Straps)
            {
                for (int i = 0; i < 3; i++)        // three straps round the shaft
                {
                    // Straps sit at u 0.25, 0.52 and 0.79, each snapped to the nearest ring.
                    float u = 0.25f + i * 0.27f;
                    var rr = rings[Mathf.Clamp(Mathf.RoundToInt(u * n), 0, n)];
                    m.Torus(rr.C, rr.X * 1.03f, rr.Y * 1.03f, 0.004f * k, st.Trim, 24, 5, 0, Mathf.PI * 2f, 1.6f);
                }
            }
            if (st.Bolt)
            {
                // A lightning bolt on each side near the top.
                var pts = new List<Vector2> { new Vector2(0, 0), new Vector2(0.018f, 0), new Vector2(0.006f, -0.03f),
                    new Vector2(0.02f, -0.03f), new Vector2(-0.006f, -0.075f), new Vector2(0.002f, -0.04f), new Vector2(-0.012f, -0.04f) };
                // The bolt outline is given at k 1 and scaled here before use.
                for (int i = 0; i < pts.Count; i++) pts[i] *= k;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Bolts sit on the second-highest ring, on both sides, 3 cm above its centre.
                    var rr = rings[n - 1];
                    var org = rr.C + Vector3.right * side * (rr.X.magnitude + 0.002f * k) + Vector3.up * 0.03f * k;
                    m.Plate(pts, org, Vector3.forward * side, Vector3.up, 0.003f * k, st.Accent ?? st.Trim, false);
                }
                // A spur points back from the heel.
                m.Tube(new Vector3(0, 0, -0.05f * k), new Vector3(0, -0.004f * k, -0.075f * k),
                    0.005f * k, 0.002f * k, st.Trim, 6, true);
            }
            if (st.RuneRing)
            {
                // Two wide glowing halos at the ankle, clear of the shaft.
                var ar = rings[1];
                // The halos are set at fixed heights above the ankle and wider than the ankle
                // ring, so they float clear of the shaft.
                m.Torus(new Vector3(ar.C.x, 0.01f * k, ar.C.z), ar.X * 1.75f, ar.Y * 1.7f,
                    0.0022f * k, st.Accent ?? st.Trim, 32, 5, 0, Mathf.PI * 2f, 1f);
                m.Torus(new Vector3(ar.C.x, 0.045f * k, ar.C.z), ar.X * 1.55f, ar.Y * 1.5f,
                    0.0016f * k, st.Accent ?? st.Trim, 32, 5, 0, Mathf.PI * 2f, 1f);
            }
        }

        // ----- Waist -------------------------------------------------------------------------
        // A girdle following the measured waist outline where there is a surface, an ellipse
        // from the hip width otherwise, with a buckle on the front.
        static void Belt(GearDesign d, GearBody b, string id)
        {
            float k = b.K;
            // Without a surface the belt is an ellipse from the hip width: 0.98 of it sideways and
            // 0.74 of it front to back.
            float rx = b.HipSep * 0.98f, rz = b.HipSep * 0.74f;
            var m = new GearMesh();
            float[] polar = null;
            Vector3 axis = Vector3.zero;
            // With a surface, the waist section gives the centre and size, and a 48-sample polar
            // outline is taken round that centre.
            if (b.HasSurf && b.Section(b.Waist(), 0f, 0.035f * k, Mathf.Max(0.3f * k, b.HipSep * 1.9f),
                out var sc, out float sx, out float sz))
            {
                axis = new Vector3(sc.x, 0, sc.z);
                // polar can still be null here; the radii from Section plus 9 mm are then kept.
                polar = b.Polar(b.Waist(), 0f, 0.035f * k, Mathf.Max(sx, sz) * 1.4f, 48, axis);
                rx = sx + 0.009f * k;
                rz = sz + 0.009f * k;
                if (polar != null)
                {
                    // The ellipse that circumscribes the measured outline.
                    float xr = 0f, zr = 0f;
                    // Each direction's sample is projected onto X and Z, and the largest of each
                    // gives the circumscribing ellipse used by the buckle, studs and plates.
                    for (int i = 0; i < 48; i++)
                    {
                        float ang = Mathf.PI * 2f * i / 48f;
                        xr = Mathf.Max(xr, Mathf.Abs(Mathf.Cos(ang)) * polar[i]);
                        zr = Mathf.Max(zr, Mathf.Abs(Mathf.Sin(ang)) * polar[i]);
                    }
                    rx = xr + 0.009f * k;
                    rz = zr + 0.009f * k;
                }
                // Everything after this, buckle included, is built round the measured centre. This
                // push is never popped.
                m.Push(Matrix4x4.Translate(axis));
            }
            float thick = 0.026f * k;
            GearMat leather, metal, accent;
            switch (id)
            {
                case "BeltHillGiant":
                    leather = GearMat.Leather(new Color(0.42f, 0.27f, 0.15f));
                    metal = GearMat.Stone(new Color(0.55f, 0.53f, 0.48f));
                    accent = GearMat.Stone(new Color(0.4f, 0.38f, 0.34f));
                    break;
                case "BeltFrostGiant":
                    leather = GearMat.Leather(new Color(0.24f, 0.32f, 0.42f));
                    metal = GearMat.Metal_(GearMat.Steel, 0.65f);
                    accent = GearMat.Gem(new Color(0.65f, 0.9f, 1f), 0.6f);
                    break;
                case "BeltFireGiant":
                    leather = GearMat.Leather(new Color(0.3f, 0.09f, 0.06f));
                    metal = GearMat.Metal_(GearMat.Bronze, 0.65f);
                    accent = GearMat.Gem(new Color(1f, 0.32f, 0.08f), 0.9f);
                    break;
                case "BeltStormGiant":
                    leather = GearMat.Leather(new Color(0.1f, 0.15f, 0.32f));
                    metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    accent = GearMat.Shine(new Color(0.85f, 0.92f, 1f), 1.3f);
                    break;
                default:
                    leather = GearMat.Leather(new Color(0.22f, 0.15f, 0.1f));
                    metal = GearMat.Metal_(GearMat.Iron, 0.45f);
                    accent = GearMat.Metal_(GearMat.Copper, 0.65f);
                    // Only BeltDwarvenkind reaches this case, and it gets the thicker band.
                    thick = 0.036f * k;     // the stout one
                    break;
            }

            var aperture = Vector3.zero;
            var strap = leather;
            if (polar != null)
            {
                int n = polar.Length;
                int arcV = m.Sub(leather);
                var inner = new List<Vector3>();
                var innerL = new List<Vector3>();
                var iv = new int[n + 1];
                var ov = new int[n + 1];
                // n + 1 columns are built; column n repeats sample 0 (i % n) at UV 1, so the
                // texture seam closes.
                for (int i = 0; i <= n; i++)
                {
                    // Loop back to the first polar sample so the band closes.
                    float ang = Mathf.PI * 2f * i / n;
                    float r = polar[i % n] + 0.009f * k;
                    var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    var p = dir * r;
                    inner.Add(p + Vector3.up * thick * 0.95f);
                    innerL.Add(p - Vector3.up * thick * 0.95f);
                    // The band runs thick above and below the outline, with the outward normal;
                    // each column pairs a top and a bottom vertex.
                    iv[i] = m.Vert(p + Vector3.up * thick, dir, new Vector2((float)i / n, 1));
                    ov[i] = m.Vert(p - Vector3.up * thick, dir, new Vector2((float)i / n, 0));
                }
                for (int i = 0; i < n; i++)
                    m.Quad(arcV, ov[i], iv[i], iv[i + 1], ov[i + 1]);
                // Both edges bound with a thin cord.
                strap = metal.Metal > 0.5f ? metal : leather;
                m.Path(inner, u => 0.0022f * k, strap, 4, false);
                m.Path(innerL, u => 0.0022f * k, strap, 4, false);
            }
            else
            {
                // Without an outline, a torus with vertical scale thick / tube radius stands in
                // for the flat band.
                m.Torus(aperture, Vector3.right * rx, Vector3.forward * rz, 0.0065f * k, leather, 40, 6, 0, Mathf.PI * 2f, thick / (0.0065f * k));
                m.Torus(aperture + Vector3.up * thick * 0.95f, Vector3.right * (rx + 0.004f * k), Vector3.forward * (rz + 0.004f * k), 0.0018f * k, metal.Metal > 0.5f ? metal : leather, 40, 4);
                m.Torus(aperture - Vector3.up * thick * 0.95f, Vector3.right * (rx + 0.004f * k), Vector3.forward * (rz + 0.004f * k), 0.0018f * k, metal.Metal > 0.5f ? metal : leather, 40, 4);
            }
            // The buckle on the front, scaled up about its own centre; studs and plates go on
            // afterwards at the belt's true size.
            var buckle = new Vector3(0f, 0f, (polar != null ? polar[polar.Length / 4] + 0.009f * k : rz) + 0.007f * k);
            // Buckles are enlarged 1.9 times in a preview and 1.3 times when worn.
            float mag = s_show ? 1.9f : 1.3f;
            var extra = new List<Action>();
            // Scaling happens about the buckle centre, so it grows in place on the belt.
            m.Push(Matrix4x4.Translate(buckle) * Matrix4x4.Scale(Vector3.one * mag) * Matrix4x4.Translate(-buckle));
            switch (id)
            {
                case "BeltHillGiant":
                    m.Lathe(buckle, Vector3.forward, new[] {
                        new Vector2(0, 0), new Vector2(0.034f * k, 0), new Vector2(0.036f * k, 0.006f * k),
                        new Vector2(0.03f * k, 0.012f * k), new Vector2(0, 0.013f * k) }, metal, 18);
                    m.Plate(GearVecExt.Scale(new[] { new Vector2(-0.004f, 0.022f), new Vector2(0.004f, 0.022f),
                        new Vector2(0.004f, -0.022f), new Vector2(-0.004f, -0.022f) }, k), buckle + Vector3.forward * 0.013f * k,
                        Vector3.right, Vector3.up, 0.003f * k, accent, false);
                    m.Plate(GearVecExt.Scale(new[] { new Vector2(-0.016f, 0.012f), new Vector2(-0.012f, 0.016f),
                        new Vector2(0.016f, -0.012f), new Vector2(0.012f, -0.016f) }, k), buckle + Vector3.forward * 0.013f * k,
                        Vector3.right, Vector3.up, 0.003f * k, accent, false);
                    // Studs and plates are queued in extra and run after the Pop, so the buckle
                    // scale does not enlarge them.
                    extra.Add(() => Studs(m, rx, rz, thick * 0.2f, 0.006f * k, 10, metal));
                    break;
                case "BeltFrostGiant":
                    m.Box(buckle, new Vector3(0.05f * k, 0.05f * k, 0.008f * k), metal);
                    // A fan of five crystals on the plate.
                    for (int i = 0; i < 5; i++)
                    {
                        float tilt = -0.9f + i * 0.45f;
                        var dir = new Vector3(Mathf.Sin(tilt), Mathf.Cos(tilt), 0.4f).normalized;
                        m.Gem(buckle + Vector3.forward * 0.008f * k + dir * 0.008f * k, dir, 0.006f * k, accent, 6, 0.4f, 2.6f, 0.55f, 1f);
                    }
                    extra.Add(() => Plates(m, rx, rz, thick, 8, metal, k));
                    break;
                case "BeltFireGiant":
                    var gem = new List<Vector2> { new Vector2(0, 0.04f), new Vector2(0.012f, 0.012f), new Vector2(0.026f, 0.024f),
                        new Vector2(0.024f, -0.012f), new Vector2(0.014f, -0.028f), new Vector2(-0.014f, -0.028f),
                        new Vector2(-0.024f, -0.012f), new Vector2(-0.026f, 0.024f), new Vector2(-0.012f, 0.012f) };
                    m.Plate(GearVecExt.Scale(gem, k), buckle, Vector3.right, Vector3.up, 0.007f * k, metal, true);
                    m.Gem(buckle + Vector3.forward * 0.006f * k, Vector3.forward, 0.01f * k, accent, 8, 0.45f, 0.9f, 0.55f, 1f);
                    extra.Add(() => Plates(m, rx, rz, thick, 6, metal, k));
                    break;
                case "BeltStormGiant":
                    // A round plate with a lightning bolt.
                    m.Lathe(buckle, Vector3.forward, new[] {
                        new Vector2(0, 0), new Vector2(0.032f * k, 0), new Vector2(0.032f * k, 0.006f * k), new Vector2(0, 0.008f * k) }, metal, 20);
                    var star = new List<Vector2> { new Vector2(0.004f, 0.026f), new Vector2(0.014f, 0.026f), new Vector2(0.004f, 0.004f),
                        new Vector2(0.014f, 0.004f), new Vector2(-0.008f, -0.028f), new Vector2(-0.002f, -0.004f), new Vector2(-0.012f, -0.004f) };
                    m.Plate(GearVecExt.Scale(star, k), buckle + Vector3.forward * 0.009f * k, Vector3.right, Vector3.up, 0.003f * k, accent, false);
                    extra.Add(() => Studs(m, rx, rz, 0, 0.005f * k, 14, metal));
                    break;
                default:
                    // A cross-shaped fastening with a square stone.
                    m.Box(buckle + Vector3.forward * 0.004f * k, new Vector3(0.07f * k, 0.03f * k, 0.014f * k), metal);
                    m.Box(buckle + Vector3.forward * 0.004f * k, new Vector3(0.026f * k, 0.06f * k, 0.016f * k), metal);
                    m.Box(buckle + Vector3.forward * 0.013f * k, new Vector3(0.018f * k, 0.018f * k, 0.004f * k), accent);
                    extra.Add(() => Plates(m, rx, rz, thick, 10, metal, k));
                    extra.Add(() => Studs(m, rx + 0.006f * k, rz + 0.006f * k, thick * 0.55f, 0.0035f * k, 20, accent));
                    extra.Add(() => Studs(m, rx + 0.006f * k, rz + 0.006f * k, -thick * 0.55f, 0.0035f * k, 20, accent));
                    break;
            }
            m.Pop();
            // The queued studs and plates are added at the belt's true size.
            foreach (var e in extra) e();
            d.Add("Hips", "waist", b.Waist() * FefGearTune.Get("waist"), m);
        }

        // Studs around a belt at height y (local coords), leaving the buckle at the front clear.
        static void Studs(GearMesh m, float rx, float rz, float y, float r, int n, GearMat mat)
        {
            for (int i = 0; i < n; i++)
            {
                // Half-step offsets keep items off the exact front; any within 22° of +Z (90°) is
                // skipped to leave room for the buckle.
                float a = Mathf.PI * 2f * (i + 0.5f) / n;
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 90f)) < 22f) continue;
                var c = new Vector3(Mathf.Cos(a) * rx * 1.02f, y, Mathf.Sin(a) * rz * 1.02f);
                // The normal of the ellipse (cos/rx, sin/rz) faces each stud straight out from the
                // surface, not just away from the centre.
                var grad = new Vector3(Mathf.Cos(a) / rx, 0, Mathf.Sin(a) / rz).normalized;
                m.Cabochon(c, grad, r, r, r * 0.7f, mat, 8);
            }
        }

        // Box plates round the belt, leaving the buckle at the front clear.
        static void Plates(GearMesh m, float rx, float rz, float h, int n, GearMat mat, float k)
        {
            for (int i = 0; i < n; i++)
            {
                float a = Mathf.PI * 2f * (i + 0.5f) / n;
                // Plates leave a wider 25° gap round the front than studs.
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 90f)) < 25f) continue;
                var c = new Vector3(Mathf.Cos(a) * rx * 1.03f, 0, Mathf.Sin(a) * rz * 1.03f);
                var grad = new Vector3(Mathf.Cos(a) / rx, 0, Mathf.Sin(a) / rz).normalized;
                var side = Vector3.Cross(Vector3.up, grad).normalized;
                m.Box(c, side * 0.014f * k, Vector3.up * h * 0.8f, grad * 0.003f * k, mat);
            }
        }

        // ----- Hands: palm, cuff on the forearm, and a tube per finger bone unless gripping --
        static void Glove(GearDesign d, GearBody b, string id, bool left)
        {
            float k = b.K;
            string side = b.Side(left);
            GearMat leather, cuff, metal;
            float nub = 0.0105f * k;
            float sw = 1f;
            bool gauntletCuff = false, suede = false, backPlate = false;
            switch (id)
            {
                case "GauntletsOgrePower":
                    leather = GearMat.Metal_(GearMat.Iron, 0.5f);
                    cuff = GearMat.Metal_(new Color(0.35f, 0.33f, 0.32f), 0.45f);
                    metal = new GearMat(GearMat.Bone, 0f, 0.5f, 0f, null);
                    nub = 0.0125f * k;
                    sw = 1.25f;
                    gauntletCuff = true;
                    break;
                case "GlovesSwimmingClimbing":
                    leather = GearMat.Suede(new Color(0.16f, 0.42f, 0.38f));
                    cuff = GearMat.Suede(new Color(0.1f, 0.3f, 0.28f));
                    metal = GearMat.Leather(new Color(0.08f, 0.1f, 0.1f));
                    suede = true;
                    break;
                // Any other Hands id gets this look.
                default:    // GlovesMissileSnaring
                    leather = GearMat.Leather(new Color(0.45f, 0.3f, 0.18f));
                    cuff = GearMat.Leather(new Color(0.34f, 0.22f, 0.13f));
                    metal = GearMat.Metal_(GearMat.Steel, 0.65f);
                    backPlate = true;
                    break;
            }

            // The left hand is built mirrored.
            Matrix4x4 hm = left ? Matrix4x4.Scale(new Vector3(-1, 1, 1)) : Matrix4x4.identity;
            float len = (b.P(side + "HandMiddle1") - b.P(side + "Hand")).magnitude;
            // On a gripping hand the palm length becomes 92% of the fist depth, and finger tubes
            // are skipped.
            bool fist = b.Fist(left, out float fistF);
            if (fist)
                len = fistF * 0.92f;

            var m = new GearMesh();
            m.Push(hm);
            // The palm, scaled to the measured hand section.
            if (b.HasSurf && b.Section(GearBody.AlongZ(b.Hand(left)), len * 0.5f, len * 0.4f, 0.1f * k,
                out var ctr, out var ry, out var rz))
            {
                float sx = left ? -ctr.x : ctr.x;
                m.Push(Matrix4x4.Translate(new Vector3(sx, -ctr.z, 0))
                    * Matrix4x4.Scale(new Vector3(
                        Mathf.Clamp((ry + 0.006f * k) / (0.046f * k * sw), 0.7f, 2.5f),
                        Mathf.Clamp((rz + 0.006f * k) / (0.02f * k * sw), 0.7f, 3f), 1f)));
            }
            m.Ellipsoid(new Vector3(0, 0.002f * k, len * 0.5f),
                Vector3.right * 0.046f * k * sw, Vector3.up * 0.02f * k * sw, Vector3.forward * len * 0.62f, leather, 14,
                -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
            if (gauntletCuff)
            {
                // A plate over the back of the hand and knuckle spikes.
                m.Shell(new Vector3(0, -0.004f * k, 0), Vector3.forward,
                    Vector3.right * 0.05f * k, Vector3.up * 0.03f * k, len * 0.05f, len * 0.95f, 0.25f, Mathf.PI - 0.25f, 0.004f * k, leather, 10, 1f);
                for (int i = 0; i < 4; i++)
                {
                    var at = new Vector3(Mathf.Lerp(0.03f, -0.03f, i / 3f) * k, 0.026f * k, len * 0.95f);
                    m.Tube(at, at + new Vector3(0, 0.016f * k, 0.004f * k), 0.006f * k, 0.0005f, metal, 6, true);
                }
            }
            if (backPlate)
            {
                // A plate on the back of the hand with three studs.
                m.Box(new Vector3(0, 0.021f * k, len * 0.45f), new Vector3(0.05f * k, 0.004f * k, len * 0.6f), metal);
                for (int i = 0; i < 3; i++)
                    m.Cabochon(new Vector3(Mathf.Lerp(-0.016f, 0.016f, i / 2f) * k, 0.023f * k, len * 0.45f),
                        Vector3.up, 0.004f * k, 0.004f * k, 0.003f * k, metal, 8);
            }
            if (suede)
            {
                // Fins at the knuckles and grip pads on the palm.
                for (int i = 0; i < 3; i++)
                {
                    float x = Mathf.Lerp(0.024f, -0.016f, i / 2f) * k;
                    var fin = new List<Vector2> { new Vector2(-0.008f, 0), new Vector2(0.008f, 0),
                        new Vector2(0.003f, 0.026f), new Vector2(-0.003f, 0.026f) };
                    m.Plate(GearVecExt.Scale(fin, k), new Vector3(x - 0.01f * k, 0, len * 0.92f), Vector3.right, Vector3.forward, 0.0025f * k, cuff, false);
                }
                for (int i = 0; i < 4; i++)
                    m.Cabochon(new Vector3(Mathf.Lerp(-0.024f, 0.024f, i % 2) * k, -0.017f * k, len * (i < 2 ? 0.3f : 0.7f)),
                        Vector3.down, 0.012f * k, 0.012f * k, 0.004f * k, metal, 8);
            }
            d.Add(side + "Hand", "hand", b.Hand(left) * FefGearTune.Get("hand"), m);

            // The cuff on the forearm.
            var a = new GearMesh();
            a.Push(hm);
            if (b.HasSurf && b.Section(GearBody.AlongZ(b.Forearm(left)), -0.035f * k, 0.03f * k, 0.12f * k,
                out var actr, out var ary, out var arz))
            {
                float sx = left ? -actr.x : actr.x;
                a.Push(Matrix4x4.Translate(new Vector3(sx, -actr.z, 0))
                    * Matrix4x4.Scale(new Vector3(
                        Mathf.Clamp((ary + 0.008f * k) / (0.04f * k * sw), 0.7f, 2.5f),
                        Mathf.Clamp((arz + 0.008f * k) / (0.03f * k * sw), 0.7f, 3f), 1f)));
            }
            // Cuff flare at the elbow end: 1.45 for the gauntlet, 1.3 for missile snaring, 1.1 for
            // the others.
            float cuffin = gauntletCuff ? 1.45f : (id == "GlovesMissileSnaring" ? 1.3f : 1.1f);
            var cu = new GearMesh.Ring(new Vector3(0f, 0f, -0.085f * k), Vector3.right * 0.044f * k * cuffin, Vector3.up * 0.04f * k * cuffin);
            var wr = new GearMesh.Ring(new Vector3(0f, 0f, 0.012f * k), Vector3.right * 0.04f * k * sw, Vector3.up * 0.026f * k * sw);
            a.Loft(new[] { cu, wr }, cuff, 16, false, false);
            a.Loft(new[] {
                new GearMesh.Ring(cu.C, cu.X * 0.9f, cu.Y * 0.9f),
                new GearMesh.Ring(cu.C + Vector3.forward * 0.02f * k, cu.X * 0.85f, cu.Y * 0.85f),
            }, cuff, 16, false, false, 0f, Mathf.PI * 2f, true);
            // The elbow rim is leather (iron) on the gauntlet, metal when the metal is metallic
            // enough, else the cuff material.
            a.Torus(cu.C, cu.X, cu.Y, 0.004f * k, gauntletCuff ? leather : (metal.Metal > 0.5f ? metal : cuff), 24, 5);
            if (gauntletCuff)
                // Bands between the cuff's ends.
                for (int i = 0; i < 3; i++)
                    a.Torus(Vector3.Lerp(cu.C, wr.C, 0.3f + i * 0.25f),
                        Vector3.Lerp(cu.X, wr.X, 0.3f + i * 0.25f) * 1.02f,
                        Vector3.Lerp(cu.Y, wr.Y, 0.3f + i * 0.25f) * 1.02f,
                        0.003f * k, leather, 24, 4);
            d.Add(side + "ForeArm", "forearm", b.Forearm(left) * FefGearTune.Get("forearm"), a);

            // Every finger bone gets its own tube, sized to the measured finger where possible.
            if (!fist)
            foreach (var f in Fingers)
            {
                for (int f2 = 1; f2 <= 3; f2++)
                {
                    string bone = side + "Hand" + f + f2;
                    // Finger bones missing from the rig are skipped, so two-bone fingers still
                    // work.
                    if (!b.Has(bone)) continue;
                    var fm = b.Finger(left, f, f2, out float by);
                    // The thumb is 15% thicker and the pinky 18% thinner; each later joint shrinks
                    // by 10%.
                    float nubF = (f == "Thumb" ? nub * 1.15f : f == "Pinky" ? nub * 0.82f : nub)
                        * (1f - 0.1f * (f2 - 1));
                    if (b.HasSurf)
                    {
                        float got = b.Reach(fm, new Vector3(0, 0, by * 0.5f), Vector3.up,
                            0.005f * k, 0.95f, float.MaxValue);
                        // A measured finger only ever thickens the tube, and only when the ray
                        // gives a plausible 0–4 cm result.
                        if (!float.IsNaN(got) && got > 0 && got < 0.04f * k)
                            nubF = Mathf.Max(nubF, got + 0.0035f * k);
                    }
                    var fh = new GearMesh();
                    fh.Push(hm);
                    // The last bone stops at 95% with an open end closed by the rounded tip below;
                    // the other bones overlap 2% into the next.
                    fh.Tube(new Vector3(0, 0, -nubF * 0.4f), new Vector3(0, 0, by * (f2 == 3 ? 0.95f : 1.02f)), nubF, nubF * 0.94f, leather, 10, f2 != 3);
                    fh.Ellipsoid(Vector3.zero, Vector3.right * nubF * 1.03f, Vector3.up * nubF * 1.03f, Vector3.forward * nubF * 1.03f, leather, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    if (f2 == 3)
                        fh.Ellipsoid(new Vector3(0, 0, by * 0.95f), Vector3.right * nubF * 0.94f, Vector3.up * nubF * 0.9f, Vector3.forward * nubF * 1.1f, leather, 10, 0, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    if (gauntletCuff)
                        fh.Shell(Vector3.zero, Vector3.forward, Vector3.right * nubF * 1.25f, Vector3.up * nubF * 1.25f, 0, by * 0.9f, 0.3f, Mathf.PI - 0.3f, 0.002f * k, leather, 8, 1f);
                    d.Add(bone, "finger", fm * FefGearTune.Get("finger"), fh);
                }
            }
        }

        // ----- Forearms ----------------------------------------------------------------------
        static void Bracer(GearDesign d, GearBody b, string id, bool left)
        {
            float k = b.K;
            string side = b.Side(left);
            float len = (b.P(side + "Hand") - b.P(side + "ForeArm")).magnitude;

            var m = new GearMesh();
            if (left) m.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
            bool archery = id == "BracersArchery";
            var mat = archery ? GearMat.Leather(new Color(0.48f, 0.31f, 0.17f))
                : GearMat.Metal_(new Color(0.32f, 0.45f, 0.78f), 0.7f);
            var strap = archery ? GearMat.Leather(new Color(0.25f, 0.15f, 0.08f))
                : GearMat.Metal_(GearMat.Silver, 0.65f);

            // An open shell from near the elbow to near the wrist, tapering by dorsVsvent.
            float top = -len * 0.86f;
            float bot = -len * 0.1f;
            float baseRx = 0.046f * k, baseRz = 0.04f * k;
            float dorsVsvent = 0.84f;
            // Sized from the forearm measured at both ends.
            if (b.HasSurf && b.Section(GearBody.AlongZ(b.Forearm(left)), top * 0.92f, 0.03f * k, 0.13f * k,
                out var cp, out var cA, out var cB) &&
                b.Section(GearBody.AlongZ(b.Forearm(left)), bot * 1.6f, 0.025f * k, 0.12f * k,
                out var bp, out var bA, out var bB))
            {
                float pad = 0.007f * k;
                baseRx = cA + pad;
                baseRz = cB + pad;
                // dorsVsvent here is the wrist-end section radius over the elbow-end radius,
                // clamped to 0.6–1.1; the shell tapers by it.
                dorsVsvent = Mathf.Clamp(((bA + bB) * 0.5f + pad) / ((cA + cB) * 0.5f + pad), 0.6f, 1.1f);
                var mid = (cp + bp) * 0.5f;
                // Both ends must be measured before the bracer moves to their mean centre.
                m.Push(Matrix4x4.Translate(new Vector3(left ? -mid.x : mid.x, -mid.z, 0)));
            }
            // The open gap is on the -Y side: archery shells leave a narrower gap than defence
            // ones.
            float openA = archery ? -0.6f : -1.2f;
            float openB = archery ? (Mathf.PI + 0.6f) : (Mathf.PI + 1.2f);
            m.Shell(Vector3.zero, Vector3.forward,
                Vector3.right * baseRx, Vector3.up * baseRz,
                top, bot, openA, openB, 0.004f * k, mat, 16, dorsVsvent);
            // Trim along both ends.
            m.Torus(new Vector3(0, 0, top), Vector3.right * (baseRx + 0.002f * k), Vector3.up * (baseRz + 0.002f * k), 0.003f * k, strap, 24, 5, openA, openB);
            m.Torus(new Vector3(0, 0, bot), Vector3.right * (baseRx * dorsVsvent + 0.002f * k), Vector3.up * (baseRz * dorsVsvent + 0.002f * k), 0.003f * k, strap, 24, 5, openA, openB);
            if (archery)
            {
                // Laces across the opening and a bone guard plate on the back.
                for (int i = 0; i < 5; i++)
                {
                    float z = Mathf.Lerp(top, bot, (i + 0.5f) / 5f);
                    // Each lace follows the taper at its own depth and is slanted 6% of the length
                    // so the laces cross the gap at an angle.
                    float w = Mathf.Lerp(1f, dorsVsvent, (i + 0.5f) / 5f);
                    var a0 = new Vector3(Mathf.Cos(openA) * baseRx * w, Mathf.Sin(openA) * baseRz * w, z);
                    var a1 = new Vector3(Mathf.Cos(openB) * baseRx * w, Mathf.Sin(openB) * baseRz * w, z + len * 0.06f);
                    m.Tube(a0, a1, 0.0018f * k, 0.0018f * k, strap, 5, true);
                }
                var plate = new List<Vector2> { new Vector2(0, 0.05f), new Vector2(0.014f, 0.03f), new Vector2(0.016f, -0.01f),
                    new Vector2(0.006f, -0.03f), new Vector2(-0.006f, -0.03f), new Vector2(-0.016f, -0.01f), new Vector2(-0.014f, 0.03f) };
                var ps = new Vector3(0, baseRz + 0.003f * k, (top + bot) * 0.5f);
                m.Plate(GearVecExt.Scale(plate, k), ps, Vector3.right, Vector3.forward, 0.003f * k,
                    new GearMat(new Color(0.85f, 0.82f, 0.74f), 0f, 0.3f, 0f, null), false);
                m.Tube(ps + new Vector3(0, 0.002f * k, -0.04f * k), ps + new Vector3(0, 0.002f * k, 0.055f * k),
                    0.0018f * k, 0.0018f * k, strap, 5, true);
            }
            else
            {
                // A ridge along the back and a plate with a gem in the middle.
                m.Tube(new Vector3(0, baseRz + 0.001f * k, top + 0.01f * k), new Vector3(0, baseRz * dorsVsvent + 0.001f * k, bot - 0.01f * k),
                    0.004f * k, 0.003f * k, strap, 6, true);
                var hex = new List<Vector2> { new Vector2(-0.016f, 0.016f), new Vector2(0.016f, 0.016f), new Vector2(0.014f, -0.006f),
                    new Vector2(0, -0.022f), new Vector2(-0.014f, -0.006f) };
                var c = new Vector3(0, baseRz * (1f + dorsVsvent) * 0.5f + 0.004f * k, (top + bot) * 0.5f);
                m.Plate(GearVecExt.Scale(hex, k), c, Vector3.right, Vector3.forward, 0.004f * k, strap, true);
                m.Gem(c + Vector3.up * 0.003f * k, Vector3.up, 0.008f * k, GearMat.Gem(new Color(0.3f, 0.55f, 1f), 0.9f), 8, 0.45f, 0.9f, 0.55f, 1f);
            }
            d.Add(side + "ForeArm", "forearm", b.Forearm(left) * FefGearTune.Get("forearm"), m);
        }

        // ----- Rings -------------------------------------------------------------------------
        // On the measured ring (or middle) finger when its skin points allow a fit; otherwise
        // over the fist when gripping, on the first finger bone, or at a fixed spot on the hand.
        static void RingOn(GearDesign d, GearBody b, string id)
        {
            float k = b.K;
            // Without a fit the ring goes on the ring finger, or the middle finger if there is no
            // ring bone.
            string finger = b.Has("RightHandRing1") ? "Ring" : b.Has("RightHandMiddle1") ? "Middle" : null;
            Matrix4x4 frame; string anchor; float ringR = 0f;
            // The fit tries the ring finger, then the middle. An out parameter from a failed call
            // is overwritten by the next one.
            if (FitFinger(b, "RightHandRing1", out frame, out float fr) || FitFinger(b, "RightHandMiddle1", out frame, out fr))
            {
                ringR = fr;
                // The anchor is picked from whether the ring bone has skin points, not from which
                // call succeeded; if that bone is missing from the rig the hand is used.
                anchor = b.BoneSurf.ContainsKey("RightHandRing1") ? "RightHandRing1" : "RightHandMiddle1";
                if (!b.Has(anchor)) anchor = "RightHand";
            }
            else if (b.Fist(false, out float fistF))
            {
                // Gripping: the ring sits over the fist.
                var g = b.Hand(false);
                float hm = 0.045f * k, az = 0f;
                if (b.Section(GearBody.AlongZ(g), fistF - 0.03f * k, 0.015f * k, 0.1f * k,
                    out var cap, out float cx, out _))
                { hm = cx; az = cap.x; }
                // Over the fist the ring sits 30% of the half-width to one side of the hand's
                // centre.
                float gx = az + 0.3f * hm;
                float y = b.Reach(g, new Vector3(gx, 0f, fistF - 0.02f * k), Vector3.up,
                    0.012f * k, 0.98f, float.MaxValue);
                // If the upward ray misses, the fist top is taken as 2 cm times k.
                if (float.IsNaN(y)) y = 0.02f * k;
                ringR = 0.0155f * k;
                frame = g * Matrix4x4.Translate(new Vector3(gx, y - 0.032f * k, fistF - ringR + 0.002f * k))
                    * Matrix4x4.Rotate(Quaternion.Euler(90, 0, 0));
                anchor = "RightHand";
            }
            else if (finger != null)
            {
                frame = b.Finger(false, finger, 1, out float flen) * Matrix4x4.Translate(new Vector3(0f, 0f, flen * 0.42f));
                anchor = "RightHand" + finger + "1";
            }
            else
            {
                frame = b.Hand(false) * Matrix4x4.Translate(new Vector3(-0.012f * k, 0, 0.09f * k));
                anchor = "RightHand";
            }
            var m = new GearMesh();
            float nub = ringR > 0f ? ringR : 0.0105f * k;
            // Only rings that were not fitted take a radius from a ray, clamped to 8–40 mm times
            // k; fitted rings keep their own radius.
            if (b.HasSurf && ringR <= 0f)
            {
                float got = b.Reach(frame, Vector3.zero, Vector3.up, 0.005f * k, 0.95f, float.MaxValue);
                if (!float.IsNaN(got) && got > 0 && got < 0.04f * k)
                    nub = Mathf.Clamp(got + 0.003f * k, 0.008f * k, 0.04f * k);
            }
            RingMesh(m, id, k, nub);
            d.Add(anchor, "ring", frame * FefGearTune.Get("ring"), m);
            // RingInfo and FitInfo are static strings overwritten on each ring build, describing
            // the last fit.
            RingInfo = "ring on " + anchor + FitInfo
                + ", R " + (nub / k).ToString("0.0000") + "k, at " + ((Vector3)frame.GetColumn(3)).ToString("F3")
                + (b.BoneSurf.TryGetValue("RightHandRing1", out var pts) ? ", ring-finger points " + pts.Length : ", no ring-finger points");
        }

        // Fits a ring to a finger bone from the skin points weighted to it: a slice across the
        // bone at 45% of its covered length gives the width, the centre and the radius.
        static bool FitFinger(GearBody b, string bone, out Matrix4x4 frame, out float R)
        {
            frame = Matrix4x4.identity;
            R = 0f;
            FitInfo = "";
            float k = b.K;
            // At least 20 skin points are needed; with fewer the fit is abandoned.
            if (!b.BoneSurf.TryGetValue(bone, out var pts) || pts.Length < 20 || !b.Has(bone)) return false;
            // The next joint is the same bone name with its last character replaced by "2"; this
            // assumes the name ends in its joint digit.
            string next = bone.Substring(0, bone.Length - 1) + "2";
            var root = b.P(bone);
            // Without the next joint, the direction from the hand to this bone is used.
            var along = b.Has(next) ? b.P(next) - root : root - b.P("RightHand");
            float len = along.magnitude;
            if (len < 0.005f * k) return false;
            var axis = along / len;
            var up = b.Dorsal(false);
            // up is the hand's dorsal direction with the along-bone part removed. If it is
            // parallel to the bone, a cross product stands in.
            up -= Vector3.Dot(up, axis) * axis;
            if (up.sqrMagnitude < 1e-6f) up = Vector3.Cross(axis, Vector3.right);
            up.Normalize();
            var side = Vector3.Cross(up, axis);

            // Points along the bone and within reach of it.
            var depths = new List<float>();
            var near = new List<Vector3>();
            float reach = 0.035f * k;
            foreach (var p in pts)
            {
                var rel = p - root;
                float t = Vector3.Dot(rel, axis);
                // Points are kept from 1 cm behind the joint to 1.5 cm past the bone's end, within
                // 3.5 cm times k of the axis.
                if (t < -0.01f * k || t > len + 0.015f * k) continue;
                if ((rel - axis * t).sqrMagnitude > reach * reach) continue;
                depths.Add(t);
                near.Add(rel);
            }
            if (near.Count < 12) return false;
            depths.Sort();
            // The covered span is taken between the 5th and 95th percentile of depth, so stray
            // points do not stretch it.
            float t0 = Mathf.Max(0f, depths[(int)(0.05f * (depths.Count - 1))]);
            float t1 = depths[(int)(0.95f * (depths.Count - 1))];
            // If the span comes out under 8 mm, the whole bone length is used instead.
            if (t1 - t0 < 0.008f * k) { t0 = 0f; t1 = len; }
            float mid = t0 + 0.45f * (t1 - t0);
            // The slice is ±12% of the span, at least 5 mm times k.
            float band = Mathf.Max(0.005f * k, 0.12f * (t1 - t0));

            // The slice across the bone at mid.
            var across = new List<float>();
            var height = new List<float>();
            foreach (var rel in near)
            {
                if (Mathf.Abs(Vector3.Dot(rel, axis) - mid) > band) continue;
                across.Add(Vector3.Dot(rel, side));
                height.Add(Vector3.Dot(rel, up));
            }
            if (across.Count < 6) return false;
            across.Sort();
            height.Sort();
            // Width uses the 5th–95th percentile. Height uses the 5th–98th, so the band clears the
            // top of the finger.
            float x0 = across[(int)(0.05f * (across.Count - 1))];
            float x1 = across[(int)(0.95f * (across.Count - 1))];
            float y0 = height[(int)(0.05f * (height.Count - 1))];
            float y1 = height[(int)(0.98f * (height.Count - 1))];
            float cx = (x0 + x1) * 0.5f;
            // R is half the width plus 1.5 mm, clamped to 7–30 mm times k. For example, 18 mm wide
            // gives 10.5 mm.
            R = Mathf.Clamp((x1 - x0) * 0.5f + 0.0015f * k, 0.007f * k, 0.03f * k);
            // The centre is raised when needed so the top of the band (cy + R) clears the highest
            // points by 2 mm.
            float cy = Mathf.Max((y0 + y1) * 0.5f, y1 + 0.002f * k - R);
            var centre = root + axis * mid + side * cx + up * cy;
            frame = GearBody.FrameM(centre, axis, up, 1f);
            FitInfo = ", finger " + ((x1 - x0) / k).ToString("0.000") + "k wide x " + ((y1 - y0) / k).ToString("0.000")
                + "k deep, bone " + (len / k).ToString("0.000") + "k, " + across.Count + " slice points";
            return true;
        }

        // The ring itself: a band of radius R in the XY plane with the setting on top (+Y).
        static void RingMesh(GearMesh m, string id, float k, float R = -1f)
        {
            // Zero or less means the default radius of 10.5 mm times k.
            if (R <= 0f) R = 0.0105f * k;
            // The wire thickness grows only above 1.25 times the default radius; for example R = 2
            // × default gives 1.9 mm × 1.6.
            float r = 0.0019f * k * Mathf.Max(1f, R / (0.0105f * k) * 0.8f);
            var metal = GearMat.Metal_(GearMat.Silver, 0.65f);
            GearMat? stone = null;
            string style = "bezel";
            float gem = 0.0045f * k;
            // Ids not listed keep silver, bezel and no stone.
            switch (id)
            {
                case "RingProtection":
                    metal = GearMat.Metal_(GearMat.Silver, 0.65f);
                    style = "shield";
                    stone = GearMat.Gem(new Color(0.25f, 0.45f, 0.95f), 0.3f);
                    break;
                case "RingRegeneration":
                    metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    style = "vine";
                    stone = GearMat.Gem(new Color(0.2f, 0.85f, 0.35f), 0.5f);
                    break;
                case "RingFireResistance":
                    metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    stone = GearMat.Gem(new Color(1f, 0.18f, 0.1f), 0.7f);
                    style = "prong";
                    break;
                case "RingColdResistance":
                    metal = GearMat.Metal_(GearMat.Silver, 0.65f);
                    stone = GearMat.Gem(new Color(0.6f, 0.88f, 1f), 0.6f);
                    style = "prong";
                    break;
                case "RingLightningResistance":
                    metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    stone = GearMat.Gem(new Color(1f, 0.92f, 0.35f), 0.7f);
                    style = "bolt";
                    break;
                case "RingPoisonResistance":
                    metal = GearMat.Metal_(GearMat.Bronze, 0.65f);
                    stone = GearMat.Gem(new Color(0.25f, 0.8f, 0.2f), 0.5f);
                    style = "bezel";
                    break;
                case "RingNecroticResistance":
                    metal = GearMat.Metal_(new Color(0.18f, 0.18f, 0.2f), 0.5f);
                    stone = GearMat.Gem(new Color(0.6f, 0.25f, 0.9f), 0.6f);
                    style = "claw";
                    break;
                case "RingFreeAction":
                    metal = GearMat.Metal_(GearMat.Steel, 0.65f);
                    style = "twist";
                    break;
                case "RingEvasion":
                    metal = GearMat.Metal_(GearMat.Silver, 0.65f);
                    stone = new GearMat(new Color(0.92f, 0.94f, 1f), 0.1f, 0.95f, 0.25f, null);
                    style = "cab";
                    break;
                case "RingJumping":
                    metal = GearMat.Metal_(GearMat.Copper, 0.65f);
                    stone = GearMat.Gem(new Color(0.4f, 0.8f, 0.55f), 0.3f);
                    style = "wings";
                    break;
                case "RingSwimming":
                    metal = new GearMat(new Color(0.75f, 0.92f, 0.95f), 0.3f, 0.9f, 0f, null);
                    stone = new GearMat(new Color(0.96f, 0.95f, 0.9f), 0.05f, 0.95f, 0.1f, null);
                    style = "waves";
                    break;
                case "RingWarmth":
                    metal = GearMat.Metal_(GearMat.Copper, 0.65f);
                    stone = GearMat.Shine(new Color(1f, 0.5f, 0.12f), 1.1f);
                    style = "cab";
                    break;
                case "RingMindShielding":
                    metal = GearMat.Metal_(new Color(0.45f, 0.46f, 0.5f), 0.35f);
                    stone = new GearMat(new Color(0.05f, 0.05f, 0.06f), 0.1f, 0.97f, 0f, null);
                    style = "square";
                    break;
                case "RingFeatherFalling":
                    metal = GearMat.Metal_(GearMat.Silver, 0.65f);
                    style = "feathers";
                    break;
                case "RingInvisibility":
                    metal = new GearMat(GearMat.Gold, 0.85f, 0.75f, 0.12f, null);
                    style = "runes";
                    break;
                case "RingWaterWalking":
                    metal = GearMat.Metal_(new Color(0.7f, 0.85f, 0.9f), 0.65f);
                    stone = GearMat.Gem(new Color(0.35f, 0.75f, 0.95f), 0.5f);
                    style = "waves";
                    break;
                case "RingRam":
                    metal = GearMat.Metal_(GearMat.Iron, 0.5f);
                    style = "ram";
                    break;
                case "RingSpellStoring":
                    metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    style = "trio";
                    break;
            }

            // Twist rings return early: two wires wound six times round the band at opposite phase
            // (s * PI), so no plain torus band and no setting are added.
            if (style == "twist")
            {
                // Two wires twisted round each other, no setting.
                for (int s = 0; s < 2; s++)
                {
                    var wire = new List<Vector3>();
                    for (int i = 0; i <= 48; i++)
                    {
                        float a = i / 48f * Mathf.PI * 2f;
                        float w = a * 6f + s * Mathf.PI;
                        float rr = R + Mathf.Cos(w) * r * 0.9f;
                        wire.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, Mathf.Sin(w) * r * 0.9f));
                    }
                    m.Path(wire, u => r * 0.75f, metal, 6, false);
                }
                return;
            }
            if (style == "waves")
            {
                // A band that undulates sideways.
                var wave = new List<Vector3>();
                for (int i = 0; i <= 48; i++)
                {
                    float t = i / 48f * Mathf.PI * 2f;
                    wave.Add(new Vector3(Mathf.Cos(t) * R, Mathf.Sin(t) * R, Mathf.Sin(t * 8f) * r * 0.8f));
                }
                m.Path(wave, u => r * 1.1f, metal, 6, false);
            }
            else
                m.Torus(Vector3.zero, Vector3.right * R, Vector3.up * R, r, metal, 32, 8, 0f, Mathf.PI * 2f, style == "vine" ? 0.8f : 1.2f);

            // The setting sits on +Y, just over the band's outer surface.
            var top = new Vector3(0f, R + r * 0.6f, 0f);
            switch (style)
            {
                case "shield":
                    var shield = new List<Vector2> { new Vector2(-0.0055f, 0.006f), new Vector2(0.0055f, 0.006f),
                        new Vector2(0.005f, -0.002f), new Vector2(0f, -0.007f), new Vector2(-0.005f, -0.002f) };
                    // The stone is the shield outline at 62%, set on the shield.
                    m.Plate(GearVecExt.Scale(shield, k), top + Vector3.up * 0.0012f * k, Vector3.right, Vector3.forward, 0.0024f * k, metal, true);
                    m.Plate(GearVecExt.Scale(shield, k * 0.62f), top + Vector3.up * 0.0026f * k, Vector3.right, Vector3.forward, 0.001f * k, stone.Value, false);
                    break;
                case "vine":
                    // Leaves alternating round the band.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = 2f * Mathf.PI * i / 10f + 0.3f;
                        var at = new Vector3(Mathf.Cos(a) * (R + r), Mathf.Sin(a) * (R + r), (i % 2 == 0 ? 1 : -1) * r * 0.8f);
                        var outv = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                        var leaf = new List<Vector2> { new Vector2(0f, 0.0035f), new Vector2(0.0018f, 0f),
                            new Vector2(0f, -0.0025f), new Vector2(-0.0018f, 0f) };
                        m.Plate(GearVecExt.Scale(leaf, k), at, Vector3.Cross(outv, Vector3.forward), Vector3.forward, 0.0008f * k,
                            GearMat.Metal_(new Color(0.55f, 0.7f, 0.25f), 0.65f), false);
                    }
                    m.Gem(top + Vector3.up * 0.0015f * k, Vector3.up, gem, stone.Value, 8, 0.45f, 0.9f, 0.55f, 1f);
                    break;
                case "prong":
                    m.Lathe(top, Vector3.up, new[] { new Vector2(0.0026f * k, 0f), new Vector2(0.0042f * k, 0.002f * k) }, metal, 12);
                    for (int i = 0; i < 4; i++)
                    {
                        float a = Mathf.PI * 0.5f * i + 0.785f;
                        var at = top + new Vector3(Mathf.Cos(a) * 0.0042f * k, 0.002f * k, Mathf.Sin(a) * 0.0042f * k);
                        m.Tube(at, at + new Vector3(-Mathf.Cos(a), 3f, -Mathf.Sin(a)).normalized * 0.0035f * k,
                            0.0006f * k, 0.0005f * k, metal, 4, true);
                    }
                    m.Gem(top + Vector3.up * 0.0042f * k, Vector3.up, gem * 1.05f, stone.Value, 8, 0.45f, 0.9f, 0.55f, 1f);
                    break;
                case "bolt":
                    m.Gem(top + Vector3.up * 0.002f * k, Vector3.up, gem, stone.Value, 8, 0.45f, 0.9f, 0.55f, 1.4f);
                    var bolt = new List<Vector2> { new Vector2(0f, 0.004f), new Vector2(0.002f, 0.004f), new Vector2(0.0005f, 0f),
                        new Vector2(0.002f, 0f), new Vector2(-0.001f, -0.005f), new Vector2(-0.0002f, -0.001f), new Vector2(-0.0018f, -0.001f) };
                    for (int s = -1; s <= 1; s += 2)
                        m.Plate(GearVecExt.Scale(bolt, k), new Vector3(s * (R + r * 0.8f), 0.0035f * k, 0f),
                            Vector3.forward, Vector3.up, 0.0008f * k, metal, false);
                    break;
                case "claw":
                    for (int i = 0; i < 4; i++)
                    {
                        float a = Mathf.PI * 0.5f * i + 0.785f;
                        var at = top + new Vector3(Mathf.Cos(a) * 0.006f * k, 0f, Mathf.Sin(a) * 0.006f * k);
                        m.Path(new[] { at, at + new Vector3(0f, 0.003f * k, 0f),
                            at + new Vector3(-Mathf.Cos(a) * 0.002f * k, 0.0055f * k, -Mathf.Sin(a) * 0.002f * k) },
                            u => Mathf.Lerp(0.0012f, 0.0005f, u) * k, metal, 5, true);
                    }
                    m.Ball(top + Vector3.up * 0.0035f * k, gem * 0.95f, stone.Value, 12);
                    break;
                case "cab":
                    m.Lathe(top, Vector3.up, new[] { new Vector2(0.0055f * k, 0f), new Vector2(0.0058f * k, 0.0012f * k),
                        new Vector2(0.005f * k, 0.0016f * k) }, metal, 16);
                    m.Cabochon(top + Vector3.up * 0.0012f * k, Vector3.up, 0.0047f * k, 0.0038f * k, 0.0032f * k, stone.Value, 14);
                    break;
                case "wings":
                    m.Gem(top + Vector3.up * 0.0018f * k, Vector3.up, gem * 0.85f, stone.Value, 6, 0.45f, 0.9f, 0.55f, 1f);
                    for (int s = -1; s <= 1; s += 2)
                        m.Wing(top + new Vector3(s * 0.004f * k, 0.001f * k, 0f), new Vector3(s, 0.5f, -0.25f), new Vector3(0f, 0.3f, 1f),
                            0.008f * k, 0.006f * k, 3, 0.0008f * k, metal);
                    break;
                case "waves":
                    m.Cabochon(top + Vector3.up * 0.0006f * k, Vector3.up, 0.0042f * k, 0.0042f * k, 0.0038f * k, stone.Value, 14);
                    break;
                case "square":
                    m.Box(top + Vector3.up * 0.001f * k, new Vector3(0.011f * k, 0.0025f * k, 0.011f * k), metal);
                    m.Cabochon(top + Vector3.up * 0.0022f * k, Vector3.up, 0.0045f * k, 0.0045f * k, 0.0025f * k, stone.Value, 14);
                    m.Box(top + Vector3.up * 0.0047f * k, new Vector3(0.004f * k, 0.0004f * k, 0.0012f * k), metal);
                    break;
                case "feathers":
                    // Three feathers fanned over the top of the band.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Mathf.PI * 0.5f + (i - 1) * 0.55f;
                        var at = new Vector3(Mathf.Cos(a) * (R + r), Mathf.Sin(a) * (R + r), 0f);
                        var tangent = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0f);
                        var feather = new List<Vector2> { new Vector2(0f, 0.008f), new Vector2(0.0022f, 0.004f), new Vector2(0.002f, -0.002f),
                            new Vector2(0f, -0.004f), new Vector2(-0.0016f, -0.001f), new Vector2(-0.002f, 0.004f) };
                        m.Plate(GearVecExt.Scale(feather, k), at + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.0012f * k,
                            Vector3.forward, tangent, 0.0008f * k, new GearMat(new Color(0.96f, 0.96f, 0.97f), 0.2f, 0.6f, 0.15f, null), false);
                    }
                    break;
                case "runes":
                    // Glowing glyphs all round the band.
                    for (int i = 0; i < 12; i++)
                    {
                        float a = 2f * Mathf.PI * i / 12f;
                        var at = new Vector3(Mathf.Cos(a) * (R + r * 0.9f), Mathf.Sin(a) * (R + r * 0.9f), 0f);
                        var outv = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                        var glyph = i % 3 != 0
                            ? new List<Vector2> { new Vector2(0f, 0.0016f), new Vector2(0.0012f, 0f), new Vector2(0f, -0.0016f), new Vector2(-0.0012f, 0f) }
                            : new List<Vector2> { new Vector2(-0.0005f, 0.0016f), new Vector2(0.0005f, 0.0016f), new Vector2(0.0005f, -0.0016f), new Vector2(-0.0005f, -0.0016f) };
                        m.Plate(GearVecExt.Scale(glyph, k), at, Vector3.Cross(outv, Vector3.forward), Vector3.forward, 0.0005f * k,
                            GearMat.Shine(new Color(1f, 0.9f, 0.6f), 0.9f), false);
                    }
                    break;
                case "ram":
                    // A ram's head with curled horns.
                    m.Ellipsoid(top + Vector3.up * 0.003f * k, Vector3.right * 0.004f * k, Vector3.up * 0.0035f * k, Vector3.forward * 0.006f * k,
                        metal, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    m.Ellipsoid(top + new Vector3(0f, 0.0025f * k, 0.0055f * k), Vector3.right * 0.0028f * k, Vector3.up * 0.0026f * k, Vector3.forward * 0.003f * k,
                        metal, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var horn = new List<Vector3>();
                        for (int i = 0; i <= 14; i++)
                        {
                            float t = i / 14f;
                            float ang = t * Mathf.PI * 1.6f;
                            float rr = Mathf.Lerp(0.0045f, 0.0015f, t) * k;
                            horn.Add(top + new Vector3(s * (0.0035f * k + rr * 0.4f), 0.005f * k + Mathf.Sin(ang) * rr, -0.002f * k + Mathf.Cos(ang) * rr));
                        }
                        m.Path(horn, u => Mathf.Lerp(0.0016f, 0.0006f, u) * k, GearMat.Metal_(new Color(0.55f, 0.5f, 0.42f), 0.55f), 5, true);
                    }
                    break;
                case "trio":
                    // Three small stones in one setting.
                    m.Lathe(top, Vector3.up, new[] { new Vector2(0.0062f * k, 0f), new Vector2(0.0066f * k, 0.0014f * k),
                        new Vector2(0.0058f * k, 0.0018f * k) }, metal, 16);
                    var colors = new[] { new Color(0.6f, 0.3f, 1f), new Color(0.3f, 0.6f, 1f), new Color(1f, 0.3f, 0.3f) };
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Mathf.PI * 0.5f + 2f * Mathf.PI * i / 3f;
                        m.Gem(top + new Vector3(Mathf.Cos(a) * 0.0032f * k, 0.002f * k, Mathf.Sin(a) * 0.0032f * k), Vector3.up,
                            0.0026f * k, GearMat.Gem(colors[i], 0.8f), 6, 0.45f, 0.9f, 0.55f, 1f);
                    }
                    break;
                default:
                    m.Lathe(top, Vector3.up, new[] { new Vector2(0.0048f * k, 0f), new Vector2(0.0052f * k, 0.0026f * k),
                        new Vector2(0.0042f * k, 0.003f * k) }, metal, 16);
                    // The default bezel is added without a stone for ids that have none.
                    if (stone.HasValue)
                        m.Gem(top + Vector3.up * 0.0028f * k, Vector3.up, gem * 0.95f, stone.Value, 8, 0.5f, 0.5f, 0.55f, 1f);
                    break;
            }
        }

        public static string RingInfo = "";

        // Details of the last finger fit, appended to RingInfo.
        public static string FitInfo = "";

        // ----- Neck --------------------------------------------------------------------------
        // A pendant hanging in front of the chest, on a chain round the neck.
        static void Neck(GearDesign d, GearBody b, string id)
        {
            float k = b.K;
            var m = new GearMesh();
            // Female bodies get 12 mm more chest depth by default.
            float sink = 0.108f * k + (b.Female ? 0.012f * k : 0);
            float cr = 0.12f * k;
            var chestHere = b.Chest();
            if (b.HasSurf)
            {
                cr = 0.09f * k;
                float got = b.Reach(chestHere, new Vector3(0, -cr, 0), Vector3.forward, 0.035f * k, 0.98f, float.MaxValue);
                // With a surface the pendant hangs 4 mm in front of the measured chest, 9 cm below
                // the chest bone.
                if (!float.IsNaN(got)) sink = got + 0.004f * k;
            }
            var hang = new Vector3(0, -cr, sink + 0.006f * k);
            var mat = GearMat.Metal_(GearMat.Gold, 0.65f);     // the chain
            float cord = 0.0024f * k;
            bool pendant = true;
            // The pendant is enlarged about its hanging point.
            float mag = s_show ? 2.4f : 1.25f;
            var founder = hang;
            m.Push(Matrix4x4.Translate(founder) * Matrix4x4.Scale(Vector3.one * mag) * Matrix4x4.Translate(-founder));
            switch (id)
            {
                case "AmuletHealth":
                    // A gold heart with a ruby heart inset.
                    var holl = new List<Vector2>();
                    const int hb = 24;
                    for (int i = 0; i < hb; i++)
                    {
                        float t = 2f * Mathf.PI * i / hb;
                        // A heart curve in units scaled by 1.1 mm times k, about 35 mm wide at k
                        // 1.
                        holl.Add(new Vector2(16f * Mathf.Pow(Mathf.Sin(t), 3),
                            13f * Mathf.Cos(t) - 5f * Mathf.Cos(2 * t) - 2f * Mathf.Cos(3 * t) - Mathf.Cos(4 * t)) * 0.0011f * k);
                    }
                    m.Plate(holl, hang, Vector3.right, Vector3.up, 0.007f * k, GearMat.Metal_(GearMat.Gold, 0.65f), true);
                    var rubyC = new List<Vector2>();
                    foreach (var p in holl) rubyC.Add(p * 0.72f);
                    m.Plate(rubyC, hang + Vector3.forward * 0.004f * k, Vector3.right, Vector3.up, 0.004f * k, GearMat.Gem(new Color(0.9f, 0.08f, 0.15f), 0.6f), true);
                    break;

                case "AmuletProofDetection":
                    // A dark disc with a silver closed eye and a small stone above it.
                    mat = GearMat.Metal_(GearMat.Iron, 0.45f);
                    m.Lathe(hang, Vector3.forward, new[] { new Vector2(0, -0.002f * k),
                        new Vector2(0.022f * k, -0.002f * k), new Vector2(0.023f * k, 0.003f * k),
                        new Vector2(0.019f * k, 0.005f * k), new Vector2(0, 0.005f * k) }, GearMat.Metal_(new Color(0.22f, 0.22f, 0.24f), 0.4f), 20);
                    var grad = new List<Vector2>();
                    for (int i = 0; i <= 12; i++) { float t = i / 12f; grad.Add(new Vector2(Mathf.Lerp(-0.012f, 0.012f, t), -Mathf.Sin(t * Mathf.PI) * 0.005f)); }
                    for (int i = 11; i >= 1; i--) { float t = i / 12f; grad.Add(new Vector2(Mathf.Lerp(-0.012f, 0.012f, t), -Mathf.Sin(t * Mathf.PI) * 0.0028f)); }
                    m.Plate(GearVecExt.Scale(grad, k), hang + Vector3.forward * 0.0055f * k, Vector3.right, Vector3.up, 0.0015f * k, GearMat.Metal_(GearMat.Silver, 0.65f), false);
                    m.Cabochon(hang + new Vector3(0, 0.012f * k, 0.004f * k), Vector3.forward, 0.004f * k, 0.004f * k, 0.002f * k, GearMat.Gem(new Color(0.35f, 0.3f, 0.32f), 0.05f), 10);
                    break;

                case "PeriaptHealth":
                    // A glass vial of red liquid with a wooden stopper, on a leather cord.
                    mat = GearMat.Leather(new Color(0.3f, 0.2f, 0.12f));
                    cord = 0.0022f * k;
                    var hang1 = hang + Vector3.down * 0.006f * k;
                    m.Lathe(hang1, Vector3.up, new[] {
                        new Vector2(0, -0.022f * k), new Vector2(0.008f * k, -0.02f * k),
                        new Vector2(0.0095f * k, -0.01f * k), new Vector2(0.0085f * k, 0.004f * k),
                        new Vector2(0.004f * k, 0.010f * k),
                        new Vector2(0.0035f * k, 0.016f * k) }, new GearMat(new Color(0.8f, 0.9f, 0.95f), 0.1f, 0.97f, 0.05f, null), 14);
                    m.Lathe(hang1, Vector3.up, new[] {
                        new Vector2(0, -0.020f * k), new Vector2(0.0072f * k, -0.018f * k),
                        new Vector2(0.0085f * k, -0.010f * k), new Vector2(0.0075f * k, 0.000f * k),
                        new Vector2(0, 0) }, GearMat.Shine(new Color(0.85f, 0.08f, 0.1f), 0.5f), 14);
                    m.Tube(hang1 + Vector3.up * 0.015f * k, hang1 + Vector3.up * 0.022f * k,
                        0.0036f * k, 0.004f * k, GearMat.Wood(new Color(0.6f, 0.45f, 0.28f)), 8, true);
                    // The vial's chain meets the top of the stopper rather than the centre.
                    hang += Vector3.up * 0.016f * k;
                    break;

                case "PeriaptProofPoison":
                    // An emerald drop held by four curved silver prongs.
                    mat = GearMat.Metal_(GearMat.Silver, 0.65f);
                    m.Ellipsoid(hang + Vector3.down * 0.008f * k, Vector3.right * 0.008f * k, Vector3.up * 0.013f * k, Vector3.forward * 0.007f * k,
                        GearMat.Gem(new Color(0.15f, 0.75f, 0.25f), 0.5f), 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    for (int s = 0; s < 4; s++)
                    {
                        float ang = Mathf.PI * 0.5f * s;
                        var prong = new List<Vector3>();
                        for (int j = 0; j <= 8; j++)
                        {
                            float lat = -Mathf.PI * 0.5f + Mathf.PI * j / 8f;
                            prong.Add(hang + Vector3.down * 0.008f * k + new Vector3(Mathf.Cos(ang) * Mathf.Cos(lat) * 0.0088f * k,
                                Mathf.Sin(lat) * 0.014f * k, Mathf.Sin(ang) * Mathf.Cos(lat) * 0.008f * k));
                        }
                        m.Path(prong, u => 0.0009f * k, mat, 4, true);
                    }
                    break;

                case "PeriaptWoundClosure":
                    // A gold disc with radial rays and a red stone.
                    m.Lathe(hang, Vector3.forward, new[] { new Vector2(0, -0.002f * k),
                        new Vector2(0.016f * k, -0.002f * k), new Vector2(0.017f * k, 0.004f * k), new Vector2(0, 0.004f * k) }, GearMat.Metal_(GearMat.Gold, 0.65f), 20);
                    for (int i = 0; i < 8; i++)
                    {
                        float a = 2f * Mathf.PI * i / 8f;
                        var ray = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                        m.Tube(hang + ray * 0.016f * k, hang + ray * 0.024f * k,
                            0.0022f * k, 0.0004f, GearMat.Metal_(GearMat.Gold, 0.65f), 5, true);
                    }
                    m.Cabochon(hang + Vector3.forward * 0.004f * k, Vector3.forward, 0.01f * k, 0.008f * k, 0.005f * k, GearMat.Gem(new Color(0.75f, 0.06f, 0.1f), 0.4f), 14);
                    break;

                case "BroochShielding":
                    // A brooch pinned on the left breast, no chain.
                    pendant = false;
                    var spot = new Vector3(-0.085f * k, -0.1f * k, sink - 0.004f * k);
                    if (b.HasSurf)
                    {
                        float got = b.Reach(chestHere, new Vector3(spot.x, spot.y, 0), Vector3.forward,
                            0.03f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(got)) spot.z = got + 0.002f * k;
                    }
                    m.Lathe(spot, Vector3.forward, new[] { new Vector2(0, 0), new Vector2(0.02f * k, 0),
                        new Vector2(0.021f * k, 0.004f * k), new Vector2(0.016f * k, 0.006f * k), new Vector2(0, 0.006f * k) }, GearMat.Metal_(GearMat.Silver, 0.65f), 20);
                    m.Cabochon(spot + Vector3.forward * 0.006f * k, Vector3.forward, 0.011f * k, 0.011f * k, 0.007f * k, GearMat.Gem(new Color(0.3f, 0.6f, 1f), 0.4f), 16);
                    m.Torus(spot + Vector3.forward * 0.005f * k, Vector3.forward, 0.0145f * k, 0.0016f * k, GearMat.Metal_(GearMat.Gold, 0.65f), 24, 5);
                    m.Tube(spot + new Vector3(-0.028f * k, 0.010f * k, 0.001f * k), spot + new Vector3(0.028f * k, -0.010f * k, 0.001f * k), 0.0012f * k, 0.0008f * k, GearMat.Metal_(GearMat.Silver, 0.65f), 5, true);
                    break;

                case "StoneGoodLuck":
                    // A stone wrapped in two pale bands, with a bronze loop, on a leather cord.
                    mat = GearMat.Leather(new Color(0.35f, 0.24f, 0.14f));
                    cord = 0.0022f * k;
                    var so = hang + Vector3.down * 0.012f * k;
                    m.Ellipsoid(so, Vector3.right * 0.012f * k, Vector3.up * 0.015f * k, Vector3.forward * 0.008f * k,
                        GearMat.Stone(new Color(0.85f, 0.52f, 0.3f)), 14, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    m.Torus(so, Vector3.forward * 0.0084f * k, Vector3.right * 0.0124f * k, 0.0012f * k, GearMat.Stone(new Color(0.97f, 0.93f, 0.86f)), 24, 4);
                    m.Torus(hang + Vector3.down * 0.006f * k, Vector3.forward * 0.0062f * k, Vector3.right * 0.0094f * k, 0.001f * k, GearMat.Stone(new Color(0.97f, 0.93f, 0.86f)), 24, 4);
                    m.Torus(hang + Vector3.up * 0.002f * k, Vector3.right, 0.0035f * k, 0.0012f * k, GearMat.Metal_(GearMat.Bronze, 0.65f), 12, 4);
                    break;

                case "ScarabProtection":
                    // A silver beetle with six legs and a blue stone.
                    mat = GearMat.Metal_(GearMat.Silver, 0.65f);
                    var bp = hang + Vector3.down * 0.012f * k;
                    var bm = GearMat.Metal_(GearMat.Silver, 0.75f);
                    m.Ellipsoid(bp, Vector3.right * 0.011f * k, Vector3.up * 0.014f * k, Vector3.forward * 0.006f * k, bm, 14, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    m.Tube(bp + new Vector3(0, 0.014f * k, 0.004f * k), bp + new Vector3(0, -0.014f * k, 0.004f * k), 0.0007f * k, 0.0007f * k, GearMat.Metal_(GearMat.Black, 0.65f), 4, true);
                    m.Ellipsoid(bp + Vector3.up * 0.017f * k, Vector3.right * 0.006f * k, Vector3.up * 0.004f * k, Vector3.forward * 0.004f * k, bm, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    for (int side = -1; side <= 1; side += 2)
                        for (int l = 0; l < 3; l++)
                        {
                            var leg = bp + new Vector3(side * 0.009f * k, (0.006f - l * 0.006f) * k, 0);
                            var dir = new[] { leg, leg + new Vector3(side * 0.006f * k, 0.002f * k, -0.001f * k),
                                leg + new Vector3(side * 0.009f * k, -0.003f * k, -0.002f * k) };
                            m.Path(dir, u => 0.0009f * k, bm, 4, true);
                        }
                    m.Gem(bp + new Vector3(0, 0.002f * k, 0.006f * k), Vector3.forward, 0.003f * k, GearMat.Gem(new Color(0.25f, 0.65f, 0.95f), 0.5f), 6, 0.45f, 0.9f, 0.55f, 1f);
                    break;

                case "NecklaceAdaptation":
                    // A pearl caged in three gold hoops.
                    var pg = hang + Vector3.down * 0.013f * k;
                    m.Ball(pg, 0.012f * k, new GearMat(new Color(0.65f, 0.92f, 0.98f), 0.05f, 0.98f, 0.25f, null), 16);
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Mathf.PI * i / 3f;
                        m.Torus(pg, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.0128f * k, Vector3.up * 0.0128f * k,
                            0.0008f * k, GearMat.Metal_(GearMat.Gold, 0.65f), 24, 4);
                    }
                    m.Ball(pg + new Vector3(-0.004f * k, 0.003f * k, 0.007f * k), 0.002f * k, GearMat.Shine(new Color(0.9f, 1f, 1f), 0.8f), 6);
                    break;
            }
            m.Pop();
            if (pendant)
                Chain(m, k, sink, cr, founder + (hang - founder) * mag, mat, cord * (s_show ? 1.5f : 1f), b);
            d.Add("Spine2", "neck", b.Chest() * FefGearTune.Get("neck"), m);
        }

        // Chain: a loop round the neck that dips at the front to the pendant. With a surface it
        // follows the measured chest section and is kept above and in front of the skin.
        static void Chain(GearMesh m, float k, float front, float drop, Vector3 pend, GearMat mat, float r, GearBody b = null)
        {
            var pts = new List<Vector3>();
            const int n = 40;
            float rx = 0.072f * k, rz = 0.058f * k;
            var axis = Vector3.zero;
            var chestHere = b != null ? b.Chest() : Matrix4x4.identity;
            // Without a body or surface the chain uses a fixed 72 × 58 mm ellipse centred on the
            // bone.
            bool curve = b != null && b.HasSurf
                && b.Section(chestHere, 0.045f * k, 0.015f * k, 0.13f * k, out axis, out rx, out rz);
            if (curve)
            {
                // The skin's own ellipse, slightly fuller.
                rx = rx * 1.15f + 0.008f * k;
                rz = rz * 1.15f + 0.008f * k;
            }
            for (int i = 0; i <= n; i++)
            {
                float a = 2f * Mathf.PI * i / n;
                // cs is 0 at the back of the loop and 1 at the front, where it bends forward to
                // front and drops to the pendant.
                float cs = (1f - Mathf.Cos(a)) * 0.5f;
                float x = axis.x + Mathf.Sin(a) * rx * (1f + 0.25f * cs);
                // The cs² term pulls the front point from the ellipse edge out to front.
                float z = axis.z - Mathf.Cos(a) * rz + cs * cs * (front - (axis.z + rz));
                float y = Mathf.Lerp(0.012f * k, pend.y + 0.004f * k, Mathf.Pow(cs, 2.2f));
                if (curve)
                {
                    float got = b.Reach(chestHere, new Vector3(x, -0.2f * k, z),
                        Vector3.up, 0.012f * k, 0.98f, float.MaxValue);
                    float floor = float.IsNaN(got) ? y : -0.2f * k + got + 0.004f * k;
                    // The back half follows the skin found by an upward ray, capped at 3 cm; the
                    // front half eases from there down to the pendant.
                    y = cs < 0.5f ? Mathf.Min(0.03f * k, floor)
                        : Mathf.Lerp(Mathf.Min(0.03f * k, floor), pend.y + 0.004f * k, Mathf.Pow((cs - 0.5f) / 0.5f, 1.6f));
                    // From cs 0.35 on, a forward ray keeps the chain at least 4 mm in front of the
                    // skin.
                    if (cs > 0.35f)   // keep the front part clear of the chest
                    {
                        float fwd = b.Reach(chestHere, new Vector3(x, y, 0),
                            Vector3.forward, 0.02f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(fwd)) z = Mathf.Max(z, fwd + 0.004f * k);
                    }
                }
                pts.Add(new Vector3(x, y, z));
            }
            m.Path(pts, u => r, mat, 6, false);
        }

        // ----- Heads -------------------------------------------------------------------------
        // The head is approximated by an ellipsoid (hc, ex, ey, ez), fitted to the surface where
        // there is one; bands are placed from head sections measured at their own height.
        static void HeadGear(GearDesign d, GearBody b, string id)
        {
            float k = b.K;
            var m = new GearMesh();
            var hc = new Vector3(0f, 0.09f * k, 0.018f * k);
            float ex = 0.09f * k, ey = 0.112f * k, ez = 0.102f * k;
            var head = b.Head();
            bool fit = b.HasSurf && FitHead(b, head, ref hc, ref ex, ref ey, ref ez);

            // The head's section at height y: measured when fitted, else from the ellipsoid.
            void HeadAt(float y, float pad, out Vector3 c, out float rx, out float rz)
            {
                // The section is searched near the ellipsoid centre at that height; its own Y is
                // replaced by the asked height.
                if (fit && b.Section(head, y, 0.012f * k, 0.25f * k, out c, out rx, out rz, new Vector3(hc.x, y, hc.z)))
                {
                    rx += pad;
                    rz += pad;
                    c.y = y;
                    return;
                }
                // The ellipsoid fallback shrinks the radii toward the top or bottom. s is never
                // below √0.05 ≈ 0.22, so a band outside the ellipsoid still has size.
                float s = Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((y - hc.y) / ey, 2f)));
                c = new Vector3(hc.x, y, hc.z);
                rx = ex * s + pad;
                rz = ez * s + pad;
            }

            // Armoury helms use the fitted ellipsoid but their own builder.
            if (FefArmoryModels.IsHelm(id))
            {
                FefArmoryModels.Helm(m, id, hc, ex, ey, ez, k);
                d.Add("Head", "head", b.Head() * FefGearTune.Get("head"), m);
                return;
            }

            switch (id)
            {
                case "HeadbandIntellect":
                    // A flat gold band across the brow with a blue stone and two side studs.
                    float by = hc.y + 0.3f * ey;
                    HeadAt(by, 0.006f * k, out var bc, out var brx, out var brz);
                    var brass = GearMat.Metal_(GearMat.Gold, 0.65f);
                    m.Torus(bc, Vector3.right * brx, Vector3.forward * brz, 0.0025f * k, brass, 40, 6, 0, Mathf.PI * 2f, 2.6f);
                    var center = bc + Vector3.forward * (brz + 0.002f * k);
                    var studOutline = new List<Vector2> {
                        new Vector2(0, 0.016f), new Vector2(0.013f, 0), new Vector2(0, -0.012f), new Vector2(-0.013f, 0) };
                    m.Plate(GearVecExt.Scale(studOutline, k), center, Vector3.right, Vector3.up, 0.004f * k, brass, true);
                    m.Gem(center + Vector3.forward * 0.003f * k, Vector3.forward, 0.0065f * k,
                        GearMat.Gem(new Color(0.15f, 0.3f, 0.95f), 0.6f), 8, 0.45f, 0.9f, 0.55f, 1f);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float a = Mathf.PI * 0.5f + s * 0.6f;
                        var p = bc + new Vector3(Mathf.Cos(a) * brx, 0f, Mathf.Sin(a) * brz);
                        m.Cabochon(p, new Vector3(Mathf.Cos(a) / brx, 0f, Mathf.Sin(a) / brz).normalized,
                            0.0035f * k, 0.0035f * k, 0.0025f * k, GearMat.Gem(new Color(0.4f, 0.6f, 1f), 0.3f), 8);
                    }
                    break;

                case "CircletWisdom":
                    // A silver circlet dipping at the brow, a pale drop stone at the front and four
                    // small points round it.
                    var silver = GearMat.Metal_(GearMat.Silver, 0.8f);
                    var track = new List<Vector3>();
                    for (int i = 0; i <= 48; i++)
                    {
                        float t = 2f * Mathf.PI * i / 48f;
                        float dip = Mathf.Max(0f, Mathf.Sin(t));
                        // The circlet dips by up to 16% of ey where sin(t) > 0, the +Z front, and
                        // stays level at the back.
                        float y = hc.y + 0.42f * ey - dip * 0.16f * ey;
                        HeadAt(y, 0.005f * k, out var c, out var rx, out var rz);
                        track.Add(new Vector3(c.x + Mathf.Cos(t) * rx, y, c.z + Mathf.Sin(t) * rz));
                    }
                    m.Path(track, u => 0.0028f * k, silver, 6, false);
                    // Index 12 of 48 is t = π/2, the lowest point of the front dip, where the drop
                    // hangs.
                    var top = track[12];
                    m.Path(new[] { top, top + new Vector3(0, -0.006f * k, 0.002f * k) }, u => 0.001f * k, silver, 4, true);
                    var drop = top + new Vector3(0, -0.012f * k, 0.003f * k);
                    m.Ellipsoid(drop, Vector3.right * 0.0065f * k, Vector3.up * 0.0095f * k, Vector3.forward * 0.0045f * k,
                        GearMat.Gem(new Color(0.65f, 0.85f, 1f), 0.6f), 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0, Mathf.PI * 2f, false);
                    // Indices 6, 18, 30 and 42 are 45°, 135°, 225° and 315°, the points round the
                    // dip.
                    foreach (int i in new[] { 6, 18, 30, 42 })
                    {
                        var a = track[i];
                        var yaw = new Vector3(a.x, 0, a.z - hc.z).normalized;
                        var rim = new List<Vector2> {
                            new Vector2(0, 0.018f), new Vector2(0.006f, 0.006f), new Vector2(0, -0.005f), new Vector2(-0.006f, 0.006f) };
                        m.Plate(GearVecExt.Scale(rim, k), a + yaw * 0.001f * k, Vector3.Cross(Vector3.up, yaw), Vector3.up, 0.0012f * k, silver, false);
                    }
                    break;

                case "GogglesNight":
                    // A leather strap round the head and two bronze-framed dark lenses.
                    float gy = hc.y - 0.04f * ey;
                    HeadAt(gy, 0.006f * k, out var gc, out var grx, out var grz);
                    m.Torus(gc, Vector3.right * grx, Vector3.forward * grz, 0.0025f * k,
                        GearMat.Leather(new Color(0.22f, 0.14f, 0.09f)), 40, 5,
                        Mathf.PI * 0.62f, Mathf.PI * 2.38f, 3.2f);
                    var frame = GearMat.Metal_(GearMat.Bronze, 0.6f);
                    var glass = new GearMat(new Color(0.06f, 0.07f, 0.1f), 0.3f, 0.97f, 0.02f, null);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var lc = new Vector3(hc.x + s * 0.36f * ex, gy + 0.002f * k, hc.z + ez * 0.93f);
                        if (fit)
                        {
                            float got = b.Reach(head, new Vector3(lc.x, gy, 0), Vector3.forward,
                                0.02f * k, 0.98f, float.MaxValue);
                            if (!float.IsNaN(got)) lc.z = got + 0.005f * k;
                        }
                        var tilt = new Vector3(s * 0.18f, 0, 1f).normalized;
                        m.Lathe(lc - tilt * 0.004f * k, tilt, new[] {
                            new Vector2(0.017f * k, 0), new Vector2(0.016f * k, 0.012f * k), new Vector2(0.0145f * k, 0.013f * k) }, frame, 18);
                        m.Torus(lc + tilt * 0.009f * k, tilt, 0.015f * k, 0.002f * k, frame, 20, 5);
                        m.Cabochon(lc + tilt * 0.006f * k, tilt, 0.0135f * k, 0.0135f * k, 0.003f * k, glass, 16);
                        // Strap from the lens to the band.
                        var cs = lc + new Vector3(s * 0.016f * k, 0, -0.004f * k);
                        // The side straps meet the band at the ends of its open arc.
                        float tS = s > 0 ? Mathf.PI * 0.38f : Mathf.PI * 0.62f;
                        var cup = gc + new Vector3(Mathf.Cos(tS) * grx, 0, Mathf.Sin(tS) * grz);
                        m.Tube(cs, cup, 0.0035f * k, 0.0032f * k, GearMat.Leather(new Color(0.22f, 0.14f, 0.09f)), 6, true);
                    }
                    // The bridge between the lenses.
                    float bz = hc.z + ez * 0.98f;
                    if (fit)
                    {
                        float got = b.Reach(head, new Vector3(hc.x, gy, 0), Vector3.forward,
                            0.015f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(got)) bz = got + 0.008f * k;
                    }
                    m.Tube(new Vector3(hc.x - 0.19f * ex, gy + 0.004f * k, bz), new Vector3(hc.x + 0.19f * ex, gy + 0.004f * k, bz), 0.0022f * k, 0.0022f * k, frame, 6, true);
                    break;

                case "EyesEagle":
                    // Gold-rimmed amber lenses with wire temples, a bridge, and a small feather.
                    float ey0 = hc.y - 0.04f * ey;
                    var gold2 = GearMat.Metal_(GearMat.Gold, 0.8f);
                    var glass2 = new GearMat(new Color(0.95f, 0.7f, 0.25f), 0.3f, 0.97f, 0.25f, null);
                    var leftLens = Vector3.zero;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var lensC = new Vector3(hc.x + s * 0.36f * ex, ey0, hc.z + ez * 0.95f);
                        if (fit)
                        {
                            float got = b.Reach(head, new Vector3(lensC.x, ey0, 0), Vector3.forward,
                                0.02f * k, 0.98f, float.MaxValue);
                            if (!float.IsNaN(got)) lensC.z = got + 0.006f * k;
                        }
                        m.Torus(lensC, Vector3.forward, 0.014f * k, 0.0012f * k, gold2, 20, 4);
                        m.Cabochon(lensC, Vector3.forward, 0.013f * k, 0.013f * k, 0.002f * k, glass2, 14);
                        HeadAt(ey0 + 0.01f * k, 0.004f * k, out var inC, out var irx, out var irz);
                        float tW = s > 0 ? 0.05f : Mathf.PI - 0.05f;
                        var ear = inC + new Vector3(Mathf.Cos(tW) * irx, 0, Mathf.Sin(tW) * irz - 0.02f * k);
                        m.Path(new[] { lensC + new Vector3(s * 0.014f * k, 0, 0),
                            new Vector3(lensC.x + s * 0.02f * k, ey0 + 0.004f * k, lensC.z - 0.02f * k), ear },
                            u => 0.001f * k, gold2, 4, true);
                        // The left lens (s = -1) is built first and stored, so the bridge can be
                        // drawn when the right one is built.
                        if (s < 0)
                            leftLens = lensC;
                        else
                            m.Path(new[] { leftLens + new Vector3(0.012f * k, 0.002f * k, 0),
                                new Vector3(hc.x, ey0 + 0.006f * k, (leftLens.z + lensC.z) * 0.5f + 0.004f * k),
                                lensC + new Vector3(-0.012f * k, 0.002f * k, 0) },
                                u => 0.001f * k, gold2, 4, true);
                        if (s > 0)
                        {
                            var feather = new List<Vector2> { new Vector2(0, 0.06f), new Vector2(0.008f, 0.04f),
                                new Vector2(0.007f, 0), new Vector2(0, -0.01f), new Vector2(-0.006f, 0.02f) };
                            m.Plate(GearVecExt.Scale(feather, k), ear + new Vector3(0.004f * k, 0.02f * k, 0), Vector3.forward,
                                (Vector3.up + Vector3.back * 0.5f).normalized, 0.0012f * k,
                                new GearMat(new Color(0.45f, 0.32f, 0.2f), 0f, 0.3f, 0f, null), false);
                        }
                    }
                    break;

                case "HelmTelepathy":
                    // A chrome band with two crossing arches over the head, a violet gem at the brow,
                    // and a coiled wire at each side.
                    var chrome = GearMat.Metal_(new Color(0.82f, 0.84f, 0.9f), 0.85f);
                    float hood = 1.06f;
                    var orb = hc + Vector3.down * 0.012f * k;
                    m.Torus(orb, Vector3.right * ex * hood, Vector3.forward * ez * hood, 0.004f * k, chrome, 40, 6, 0, Mathf.PI * 2f, 2.4f);
                    for (int side = 0; side < 2; side++)
                    {
                        var arch = new List<Vector3>();
                        for (int i = 0; i <= 16; i++)
                        {
                            float t = Mathf.PI * i / 16f;
                            var off = side == 0 ? new Vector3(0, Mathf.Sin(t), Mathf.Cos(t)) : new Vector3(Mathf.Cos(t), Mathf.Sin(t), 0);
                            arch.Add(orb + new Vector3(off.x * ex * hood * 1.02f, off.y * ey * hood * 1.02f, off.z * ez * hood * 1.02f));
                        }
                        m.Path(arch, u => 0.0035f * k, chrome, 6, true);
                    }
                    m.Gem(orb + Vector3.forward * (ez * hood + 0.005f * k) + Vector3.up * 0.004f * k, Vector3.forward,
                        0.009f * k, GearMat.Gem(new Color(0.7f, 0.35f, 1f), 1.1f), 10, 0.45f, 0.9f, 0.55f, 1f);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var coil = new List<Vector3>();
                        for (int i = 0; i <= 20; i++)
                        {
                            float v = i / 20f, w = v * Mathf.PI * 3f;
                            float rr = Mathf.Lerp(0.016f, 0.003f, v) * k;
                            coil.Add(orb + new Vector3(s * (ex * hood + 0.004f * k), 0.012f * k + Mathf.Sin(w) * rr, Mathf.Cos(w) * rr));
                        }
                        m.Path(coil, u => 0.0018f * k, chrome, 4, true);
                    }
                    break;

                case "CircletBlasting":
                    // A bronze circlet with a crown of flame-shaped points over the brow and a
                    // glowing gem in front.
                    float cy = hc.y + 0.28f * ey;
                    HeadAt(cy, 0.006f * k, out var cc, out var crx, out var crz);
                    var band = GearMat.Metal_(GearMat.Bronze, 0.7f);
                    m.Torus(cc, Vector3.right * crx, Vector3.forward * crz, 0.003f * k, band, 40, 6, 0, Mathf.PI * 2f, 2.2f);
                    for (int i = 0; i < 9; i++)
                    {
                        float a = Mathf.PI * 0.5f + (i - 4) * 0.28f;
                        var outv = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        var p = cc + new Vector3(Mathf.Cos(a) * crx, 0.002f * k, Mathf.Sin(a) * crz);
                        float h = i == 4 ? 0.03f : 0.018f - Mathf.Abs(i - 4) * 0.002f;
                        var spike = new List<Vector2> { new Vector2(-0.006f, 0), new Vector2(0.006f, 0),
                            new Vector2(0.002f, h * 0.6f), new Vector2(0, h), new Vector2(-0.003f, h * 0.5f) };
                        m.Plate(GearVecExt.Scale(spike, k), p, Vector3.Cross(Vector3.up, outv), Vector3.up, 0.0015f * k, band, false);
                    }
                    var ember = cc + Vector3.forward * (crz + 0.004f * k) + Vector3.up * 0.008f * k;
                    m.Gem(ember, Vector3.forward, 0.009f * k, GearMat.Shine(new Color(1f, 0.25f, 0.08f), 1.6f), 10, 0.6f, 0.6f, 0.5f, 1f);
                    break;

                case "HatDisguise":
                    // A brimmed suede hat with a leather hatband and a red feather.
                    var plum = GearMat.Suede(new Color(0.3f, 0.22f, 0.32f));
                    float hy = hc.y + 0.18f * ey;
                    HeadAt(hy, 0.006f * k, out var capC, out float capX, out float capZ);
                    m.Lathe(capC, Vector3.up, new[] { new Vector2(0, -0.004f * k),
                        new Vector2(capX + 0.07f * k, -0.004f * k), new Vector2(capX + 0.075f * k, 0),
                        new Vector2(capX + 0.07f * k, 0.004f * k), new Vector2(0, 0.004f * k) }, plum, 28, 1f, capZ / capX);
                    m.Lathe(capC, Vector3.up, new[] { new Vector2(capX * 1.02f, 0), new Vector2(capX, 0.05f * k),
                        new Vector2(capX * 0.86f, 0.1f * k), new Vector2(capX * 0.5f, 0.125f * k), new Vector2(0, 0.12f * k) }, plum, 24, 1f, capZ / capX);
                    m.Lathe(capC, Vector3.up, new[] { new Vector2(capX * 1.035f, 0.006f * k), new Vector2(capX * 1.03f, 0.024f * k) }, GearMat.Leather(new Color(0.55f, 0.38f, 0.16f)), 24, 1f, capZ / capX);
                    var peak = new List<Vector2> { new Vector2(0, 0.11f), new Vector2(0.012f, 0.07f),
                        new Vector2(0.01f, 0.01f), new Vector2(0, -0.01f), new Vector2(-0.009f, 0.04f) };
                    m.Plate(GearVecExt.Scale(peak, k), capC + new Vector3(capX * 0.95f, 0.04f * k, -0.01f * k), Vector3.forward,
                        (Vector3.up + Vector3.back * 0.6f + Vector3.right * 0.2f).normalized, 0.0015f * k,
                        new GearMat(new Color(0.85f, 0.25f, 0.2f), 0f, 0.35f, 0f, null), false);
                    break;

                default:
                    // Fallback: a metal cap with a gold rim, crest and gems.
                    var shell = GearMat.Metal_(new Color(0.85f, 0.86f, 0.9f), 0.85f);
                    var fgld = GearMat.Metal_(GearMat.Gold, 0.65f);
                    float q1 = 1.1f;
                    m.Ellipsoid(hc + Vector3.down * 0.006f * k, Vector3.right * ex * q1, Vector3.up * ey * q1, Vector3.forward * ez * q1,
                        shell, 22, -0.05f, Mathf.PI * 0.5f, 8, 0, Mathf.PI * 2f, false);
                    var r2 = hc + Vector3.down * 0.01f * k;
                    m.Torus(r2, Vector3.right * ex * q1 * 1.02f, Vector3.forward * ez * q1 * 1.02f, 0.004f * k, fgld, 40, 6, 0, Mathf.PI * 2f, 2.2f);
                    var ft = new List<Vector3>();
                    for (int i = 0; i <= 16; i++)
                    {
                        // The crest runs from -0.1π to 1.1π in the YZ plane, from behind the brow
                        // over the top and down the back.
                        float a = -0.31415927f + 3.7699115f * i / 16f;
                        ft.Add(hc + Vector3.down * 0.006f * k + new Vector3(0f, Mathf.Sin(a) * ey * q1 * 1.03f, Mathf.Cos(a) * ez * q1 * 1.03f));
                    }
                    m.Path(ft, u => 0.004f * k, fgld, 6, true);
                    var fp = new List<Vector2> { new Vector2(-0.006f, 0), new Vector2(0.006f, 0), new Vector2(0.004f, -0.035f),
                        new Vector2(0, -0.04f), new Vector2(-0.004f, -0.035f) };
                    m.Plate(GearVecExt.Scale(fp, k), r2 + Vector3.forward * (ez * q1 * 1.02f + 0.002f * k), Vector3.right, Vector3.up, 0.003f * k, shell, true);
                    m.Gem(r2 + Vector3.forward * (ez * q1 * 1.02f + 0.006f * k) + Vector3.up * 0.002f * k, Vector3.forward, 0.009f * k,
                        GearMat.Gem(new Color(1f, 0.45f, 0.1f), 1.2f), 10, 0.45f, 0.9f, 0.55f, 1f);
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten gems over elevenths of the circle, starting past the front; the
                        // front eleventh is left for the plate and gem.
                        float a = Mathf.PI * 0.5f + 2f * Mathf.PI * (i + 1f) / 11f;
                        var outv = new Vector3(Mathf.Cos(a) / (ex * q1), 0, Mathf.Sin(a) / (ez * q1)).normalized;
                        var pp = r2 + new Vector3(Mathf.Cos(a) * ex * q1 * 1.03f, 0, Mathf.Sin(a) * ez * q1 * 1.03f);
                        var gm = i % 2 == 0 ? GearMat.Gem(new Color(1f, 0.15f, 0.12f), 0.8f) : GearMat.Gem(new Color(0.95f, 0.97f, 1f), 0.5f);
                        m.Gem(pp, outv, 0.0045f * k, gm, 6, 0.45f, 0.9f, 0.55f, 1f);
                    }
                    for (int s = -1; s <= 1; s += 2)
                        m.Gem(hc + new Vector3(s * ex * q1 * 0.72f, ey * q1 * 0.62f, ez * 0.1f), new Vector3(s * 0.7f, 0.7f, 0.1f), 0.006f * k,
                            GearMat.Gem(new Color(1f, 0.6f, 0.15f), 1f), 8, 0.45f, 0.9f, 0.55f, 1f);
                    break;
            }
            d.Add("Head", "head", b.Head() * FefGearTune.Get("head"), m);
        }

        public static readonly Dictionary<string, GearSlot> Slots = new Dictionary<string, GearSlot>();
        static readonly Dictionary<string, BootStyle> s_boots = new Dictionary<string, BootStyle>();
        static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

        // Fits the head ellipsoid to the surface: the crown height from a ray up through the
        // head, the width and depth from the widest section below it.
        public static bool FitHead(GearBody b, Matrix4x4 head,
            ref Vector3 hc, ref float ex, ref float ey, ref float ez)
        {
            float k = b.K;
            // A ray up from 10 cm above the head bone gives the crown; without a hit the fit fails
            // and the defaults stay.
            float letter = b.Reach(head, new Vector3(0, 0.1f * k, 0.02f * k),
                Vector3.up, 0.05f * k, 0.995f, float.MaxValue);
            if (float.IsNaN(letter)) return false;
            float hairTop = 0.1f * k + letter;
            Vector3 bestC = Vector3.zero;
            float bestRx = 0f, bestRz = 0f;
            // Sections are stepped every 15 mm up to 2 cm below the crown, and the widest in X is
            // kept.
            for (float y = 0.03f * k; y < hairTop - 0.02f * k; y += 0.015f * k)
                if (b.Section(head, y, 0.01f * k, 0.22f * k,
                    out var c, out float rx, out float rz, new Vector3(0, y, 0.02f * k)) && rx > bestRx)
                { bestC = c; bestRx = rx; bestRz = rz; }
            if (bestRx <= 0) return false;
            ex = bestRx;
            ez = bestRz;
            // Height is 1.12 times the larger radius, and the centre is lowered so the top of the
            // ellipsoid meets the crown.
            ey = Mathf.Max(ex, ez) * 1.12f;
            hc = new Vector3(bestC.x, hairTop - ey, bestC.z);
            return true;
        }

        // ----- Procedural textures -----------------------------------------------------------
        // Web: radial spokes and concentric threads.
        static Texture2D WebTex()
        {
            int n = 128;
            var t = GearTex.New(n, n, "web");
            var pix = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n - 0.5f, v = (float)y / n - 0.5f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The sine of 4 × angle gives 8 spokes where it is near zero.
                    float ang = Mathf.Abs(Mathf.Sin(Mathf.Atan2(v, u) * 4f));
                    // Concentric threads every 2π/60 in radius, bent slightly by the spoke angle
                    // so they sag between spokes.
                    float ring = Mathf.Abs(Mathf.Sin(r * 60f + ang * 0.6f));
                    byte lit = (byte)(ang < 0.06f || ring < 0.09f ? 40 : 235);
                    pix[y * n + x] = new Color32(lit, lit, lit, 255);
                }
            t.SetPixels32(pix);
            // Apply(true) also builds the mipmaps.
            t.Apply(true);
            return t;
        }
    }
}
