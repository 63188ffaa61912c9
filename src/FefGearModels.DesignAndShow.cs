/*
 * Maps every gear item id to its equip slot, builds the worn piece set for an id on a body's bone
 * frames, and turns that set into one posed display mesh for an inventory icon or a ground drop.
 * Init fills the slot table, the boot styles and the procedural texture makers once, and both
 * public entry points call it first. Show sets the s_show or s_drop flag only around its own call
 * to Design. It then moves a chosen focus point to the origin, turns and scales the pieces, and
 * merges each one into a single mesh through Copy. MeasurePoke logs, height by height, how much
 * body surface sticks out of a fitted boot shaft.
 */
using System;
using System.Text;
using UnityEngine;

namespace FairyRace;

/// <summary>Procedural model and inventory icon for every gear item - the in-world drop and a show render.</summary>
public static partial class FefGearModels
{
    /// <summary>
    /// Runs once. The s_init flag is set before any work, so a call made while filling returns at
    /// once and later calls cost nothing. Slots entries are written with the indexer, so an id
    /// listed twice keeps its last slot rather than throwing.
    /// </summary>
    private static void Init()
    {
        if (s_init) return;
        s_init = true;

        // Each of these seven feet ids also gets a style in s_boots below. Design reads
        // s_boots[id] with no lookup guard, so a feet id without a style would throw there.
        foreach (string g in new[]
                 {
                     "BootsSpeed", "BootsElvenkind", "BootsWinterlands", "BootsLevitation", "WingedBoots",
                     "SlippersSpiderClimbing", "BootsStriding"
                 })
        {
            Slots[g] = GearSlot.Feet;
        }

        foreach (string g in new[]
                 {
                     "BeltHillGiant", "BeltFrostGiant", "BeltFireGiant", "BeltStormGiant", "BeltDwarvenkind",
                     "BeltStoneGiant", "BeltCloudGiant"
                 })
        {
            Slots[g] = GearSlot.Waist;
        }

        foreach (string g in new[] { "GauntletsOgrePower", "GlovesMissileSnaring", "GlovesSwimmingClimbing", "GlovesThievery" })
        {
            Slots[g] = GearSlot.Hands;
        }

        foreach (string g in new[] { "BracersArchery", "BracersDefense" })
        {
            Slots[g] = GearSlot.Forearms;
        }

        foreach (string g in new[]
                 {
                     "RingProtection", "RingRegeneration", "RingFireResistance", "RingColdResistance", "RingLightningResistance",
                     "RingPoisonResistance", "RingNecroticResistance", "RingFreeAction", "RingEvasion", "RingJumping",
                     "RingSwimming", "RingWarmth", "RingMindShielding", "RingFeatherFalling", "RingInvisibility",
                     "RingWaterWalking", "RingRam", "RingSpellStoring", "RingAnimalInfluence", "RingShootingStars",
                     "RingTelekinesis", "RingXRayVision", "RingThreeWishes", "RingElementalCommand"
                 })
        {
            Slots[g] = GearSlot.Ring;
        }

        foreach (string g in new[]
                 {
                     "AmuletHealth", "AmuletProofDetection", "PeriaptHealth", "PeriaptProofPoison", "PeriaptWoundClosure",
                     "BroochShielding", "StoneGoodLuck", "ScarabProtection", "NecklaceAdaptation", "NecklaceFireballs", "TalismanPureGood", "TalismanUltimateEvil"
                 })
        {
            Slots[g] = GearSlot.Neck;
        }

        foreach (string g in new[]
                 {
                     "HeadbandIntellect", "HelmBrilliance", "GogglesNight", "CircletWisdom", "EyesEagle",
                     "HelmTelepathy", "HelmTeleportation", "CircletBlasting", "HatDisguise"
                 })
        {
            Slots[g] = GearSlot.Head;
        }

        // Capes, held items, ioun stones and quivers take their id lists from the other gear
        // classes, so an id added to those lists gets a slot here.
        foreach (string g in FefGearCape.Ids) Slots[g] = GearSlot.Back;
        foreach (string g in FefGearItems.Held) Slots[g] = GearSlot.Held;
        foreach (string g in FefGearItems.Ioun) Slots[g] = GearSlot.Ioun;
        foreach (string g in FefGearItems.Quivers) Slots[g] = GearSlot.Quiver;
        Slots["BagOfHolding"] = GearSlot.Pouch;
        Slots["WingsFlying"] = GearSlot.Wings;
        // Each armor set name yields three ids by suffix, so a set X gives XChest, XLegs and
        // XHelm. The helm shares the head slot, so Design sends it through HeadGear.
        foreach (string set in FefArmoryModels.Sets)
        {
            Slots[set + "Chest"] = GearSlot.Chest;
            Slots[set + "Legs"] = GearSlot.Legs;
            Slots[set + "Helm"] = GearSlot.Head;
        }

        // One dark sole material is shared by the speed, winged and striding boots, so changing it
        // changes all three.
        GearMat soleLeather = GearMat.Leather(new Color(0.12f, 0.09f, 0.07f));
        // Light leather, the hue straight in the albedo so the Palette uptint from mod data follows it.
        s_boots["BootsSpeed"] = new BootStyle
        {
            Main = BootLeather(new Color(0.52f, 0.16f, 0.09f)), Sole = soleLeather, Trim = GearMat.Metal_(GearMat.Gold, 0.65f),
            Shaft = 0.55f, Pointy = 0.2f, Heel = FollowCap, Bolt = true, Buckle = true,
            Accent = GearMat.Shine(new Color(1, 0.85f, 0.4f), 0.6f)
        };
        s_boots["BootsElvenkind"] = new BootStyle
        {
            Main = BootLeather(new Color(0.24f, 0.4f, 0.22f)), Sole = GearMat.Suede(new Color(0.17f, 0.24f, 0.13f)),
            Trim = GearMat.Suede(new Color(0.42f, 0.55f, 0.3f)), Shaft = 0.78f, Pointy = 0.85f, Curl = 1, FoldCuff = true, Flare = 0.25f
        };
        s_boots["BootsWinterlands"] = new BootStyle
        {
            Main = GearMat.Leather(new Color(0.4f, 0.27f, 0.17f)),
            Sole = GearMat.Leather(new Color(0.15f, 0.12f, 0.1f)), Trim = GearMat.Fur(new Color(0.92f, 0.9f, 0.86f)),
            Shaft = 0.7f, Pointy = 0, Heel = 0.01f, FurCuff = true, Spikes = true, Laces = true,
            Lace = GearMat.Leather(new Color(0.2f, 0.13f, 0.08f)), Flare = 0.15f, Accent = GearMat.Gem(new Color(0.55f, 0.85f, 1f), 0.5f)
        };
        s_boots["BootsLevitation"] = new BootStyle
        {
            Main = GearMat.Leather(new Color(0.18f, 0.18f, 0.38f)),
            Sole = GearMat.Shine(new Color(0.6f, 0.82f, 1f), 0.9f), Trim = GearMat.Metal_(GearMat.Silver, 0.65f),
            Shaft = 0.62f, Pointy = 0.35f, RuneRing = true, Straps = true, Accent = GearMat.Shine(new Color(0.6f, 0.82f, 1f), 1.4f)
        };
        s_boots["WingedBoots"] = new BootStyle
        {
            // The cream front pans out as a wing on each instep.
            Main = GearMat.Leather(new Color(0.62f, 0.45f, 0.26f)), Sole = soleLeather,
            Trim = GearMat.Metal_(GearMat.Bronze, 0.65f), Shaft = 0.32f, Pointy = 0.25f,
            Wings = true, Straps = true, Accent = new GearMat(new Color(0.97f, 0.96f, 0.92f), 0, 0.3f, 0.05f)
        };
        // A slipper with no shaft at all (Shaft 0). Its main material names the "web" texture,
        // which the GearTex.Custom registrations at the end of Init supply.
        s_boots["SlippersSpiderClimbing"] = new BootStyle
        {
            Main = new GearMat(new Color(0.62f, 0.1f, 0.13f), 0, 0.35f, 0, "web"), Sole = GearMat.Leather(GearMat.Black),
            Trim = GearMat.Leather(GearMat.Black), Shaft = 0, Pointy = 0.45f, SpiderLegs = true
        };
        s_boots["BootsStriding"] = new BootStyle
        {
            // A single tall stride boot per foot; the secondary forged metal sashing the shaft is the runic look.
            Main = GearMat.Leather(new Color(0.46f, 0.47f, 0.36f)), Sole = soleLeather,
            Trim = GearMat.Metal_(GearMat.Steel, 0.65f), Shaft = 0.48f, Pointy = 0.15f, Heel = 0.015f,
            Spring = true, Laces = true, Accent = GearMat.Leather(new Color(0.7f, 0.6f, 0.38f))
        };

        // Boot leather, slight grain.
        GearTex.Custom["bootleather"] = () =>
        {
            // A 64 by 64 grey multiplier texture. Each pixel is 0.93 plus 0.07 times the Tile
            // value sampled at the pixel center, (x + 0.5) / 64, so a Tile value of 0 gives 0.93
            // and a value of 1 gives 1.0.
            Texture2D t = GearTex.New(64, 64, "bootleather");
            Color[] p = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float g = 0.93f + 0.07f * GearTex.Tile((x + 0.5f) / 64f, (y + 0.5f) / 64f, 16, 5);
                    p[y * 64 + x] = new Color(g, g, g);
                }
            }

            t.SetPixels(p);
            // updateMipmaps rebuilds the smaller mip levels from these pixels before the texture
            // is returned.
            t.Apply(updateMipmaps: true);
            return t;
        };
        // The remaining texture names point at existing generator methods; only the leather one is
        // built inline.
        GearTex.Custom["web"] = WebTex;
        GearTex.Custom["mail"] = FefArmoryModels.MailTex;
        GearTex.Custom["quilt"] = FefArmoryModels.QuiltTex;
        GearTex.Custom["quiltsleeve"] = FefArmoryModels.QuiltSleeveTex;
    }

    /// <summary>The gear piece set for an id, given the leg frames. Every item is two of a kind or symmetric.</summary>
    public static GearDesign Design(string id, GearBody b)
    {
        // Init must run first, because the slot table and boot styles are empty until it does.
        Init();
        // A non-null design from FefPotionModels.FocusWornDesign replaces everything below, even
        // for ids that have a slot here.
        GearDesign focused = FefPotionModels.FocusWornDesign(id, b);
        if (focused != null) return focused;
        // Unknown ids give null. A known id whose slot has no case below, such as a held item,
        // gives an empty GearDesign with only its Id set.
        if (!Slots.TryGetValue(id, out GearSlot slotd)) return null;
        var d = new GearDesign { Id = id };
        switch (slotd)
        {
            case GearSlot.Feet:
                // Paired slots build two sets of pieces, the first pass with the left flag true
                // and the second with it false. Show later uses the Left bone prefix to drop or
                // offset one side.
                for (int i = 0; i < 2; i++) Boot(d, b, s_boots[id], i == 0);
                break;
            case GearSlot.Waist:
                Belt(d, b, id);
                break;
            case GearSlot.Hands:
                for (int i = 0; i < 2; i++) Glove(d, b, id, i == 0);
                break;
            case GearSlot.Forearms:
                // An elbow-to-palm bracer folding about the inside of the arm: the hand is held palm up.
                for (int i = 0; i < 2; i++) Bracer(d, b, id, i == 0);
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

    /// <summary>The display mesh for the icon or the drop. Items carried in the hand or pouch are not from leg frames.</summary>
    public static GearMesh Show(string id, bool forIcon)
    {
        Init();
        if (!Slots.TryGetValue(id, out GearSlot slotd)) return null;
        if (slotd is >= GearSlot.Held and <= GearSlot.Wings)
        {
            // Every slot whose enum value lies between Held and Wings inclusive goes to
            // FefGearItems.Show and never reaches the body-based path below. A slot added inside
            // that range would go there too.
            return FefGearItems.Show(id, slotd, forIcon);
        }

        // A reference body supplies the bone positions that every slot pose below is measured
        // from.
        var b = GearBody.Reference();
        // The mode flags are set only for this Design call. The finally block clears both even if
        // a builder throws, so later worn designs are built with neither flag set.
        s_show = forIcon;
        s_drop = !forIcon;
        GearDesign d;
        try
        {
            d = Design(id, b);
        }
        finally
        {
            s_show = false;
            s_drop = false;
        }

        var mesh = new GearMesh();
        Vector3 pos;
        Quaternion rot;
        // Each case picks pos, the point that will sit at the origin, then rot, the turn applied
        // after that move, and finally scale, applied last. Both pos and rot are set on every path
        // before the final Push reads them.
        float scale = 1;
        switch (slotd)
        {
            case GearSlot.Feet:
                // Feet use a fixed point rather than a bone: 0.25 above the frame origin and
                // slightly forward.
                pos = new Vector3(0, 0.25f, 0.02f);
                rot = Quaternion.Euler(8f, -62f, 0f);
                // Walking wear touches the ground plane at the frame; the icon is centered on the boot.
                break;
            case GearSlot.Waist:
                Matrix4x4 wf = b.Waist();
                pos = wf.GetColumn(3);
                rot = Quaternion.Euler(52, 0, 0);
                break;
            case GearSlot.Hands:
                pos = b.P("RightHand") + new Vector3(0.05f, 0, 0);
                rot = Quaternion.Euler(0, 0, 90) * Quaternion.Euler(90, 0, 0);
                break;
            case GearSlot.Forearms:
                pos = (b.P("RightHand") + b.P("RightForeArm")) * 0.5f;
                rot = Quaternion.Euler(0, 0, 35) * Quaternion.Euler(62, 0, 0);
                break;
            case GearSlot.Ring:
                pos = (b.P("RightHandRing1") + b.P("RightHandRing2")) * 0.5f;
                rot = Quaternion.Euler(-35, 0, 0) * Quaternion.Euler(0, 0, 90) * Quaternion.Euler(0, -90, 0);
                // Drops get scale 3 and icons 1, so a ring on the ground is three times its worn
                // size.
                scale = forIcon ? 1 : 3;
                break;
            case GearSlot.Neck:
                pos = b.P("Neck") + new Vector3(0, -0.07f, 0.04f);
                rot = Quaternion.Euler(-10, 0, 0);
                scale = forIcon ? 1 : 1.6f;
                break;
            case GearSlot.Head:
                pos = b.P("Head") + new Vector3(0, 0.09f, 0.02f);
                rot = Quaternion.Euler(12, -28, 0);
                break;
            case GearSlot.Chest:
                pos = (b.P("Spine1") + b.P("Spine2")) * 0.5f;
                rot = Quaternion.Euler(6, -24f, 0);
                break;
            case GearSlot.Legs:
                pos = (b.P("LeftLeg") + b.P("RightLeg")) * 0.5f + new Vector3(0, 0.05f, 0);
                rot = Quaternion.Euler(4, -24f, 0);
                break;
            default:
                pos = b.P("Spine1");
                rot = Quaternion.Euler(0, 180f, 0);
                // A robe is shown from the front, smaller and lower.
                if (FefGearCape.IsRobe(id))
                {
                    rot = Quaternion.Euler(6, -24f, 0);
                    scale = 0.5f;
                    // A robe recentres halfway between Spine1 and Hips, 0.15 below that point, at
                    // half size.
                    pos = (b.P("Spine1") + b.P("Hips")) * 0.5f - new Vector3(0, 0.15f, 0);
                }

                break;
        }

        // The cameo frame hangs where the chest broach would, so the icon rotates to the front of it.
        if (id == "BroochShielding" && d.Pieces.Count > 0)
        {
            GearPiece bp = d.Pieces[0];
            Bounds bd = bp.Mesh.Bounds();
            // The brooch's own frame decides the point. Its mesh bounds center is carried by the
            // piece frame into body space, replacing the neck position set above.
            pos = bp.Frame.MultiplyPoint3x4(bd.center); // Everything centered on the carry point, front to back, left to right.
            // The icon turns to the front of the brooch; the drop lies tipped back.
            rot = forIcon ? Quaternion.Euler(-10, 0, 0) : Quaternion.Euler(-78, 0, 0);
            // Icon 2.2 and drop 3 replace the neck case's 1 and 1.6.
            scale = forIcon ? 2.2f : 3f;
        }

        if (slotd == GearSlot.Ring && d.Pieces.Count > 0)
        {
            // A ring is small and thin: it fills the slot only by being made big, on a finger bone, and takes the pose straight.
            Matrix4x4 ringIn = d.Pieces[0].Frame;
            // This path ignores the pos and rot chosen above. It keeps only scale and uses a fixed
            // 32 and -18 degree turn.
            mesh.Push(Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Rotate(Quaternion.Euler(32, -18f, 0)));
            foreach (GearPiece p in d.Pieces)
            {
                // Multiplying by the inverse of the first piece's frame puts that piece at the
                // origin in its own axes, so the finger bone's position and turn drop out. Any
                // further pieces keep their place relative to the first.
                mesh.Push(ringIn.inverse * p.Frame);
                Copy(p.Mesh, mesh);
                mesh.Pop();
            }

            mesh.Pop();
            return mesh;
        }

        // Read right to left, a vertex first moves by -pos, then turns by rot, then scales, so the
        // focus point lands at the origin and scaling acts about it. For example, a point 0.09
        // above and 0.02 in front of the Head bone ends up at the origin.
        mesh.Push(Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Rotate(rot) * Matrix4x4.Translate(-pos));
        foreach (GearPiece p in d.Pieces)
        {
            // Only right-hand pieces are shown for gloves; the left ones are skipped by bone name.
            if (slotd == GearSlot.Hands && p.Bone.StartsWith("Left")) continue;
            // One side of the backpack, over the shoulder, from behind.
            if (slotd == GearSlot.Back && p.Bone == "Head" && !FefGearCape.IsRobe(id)) continue;
            // The right bracer shown twice, offset front and back.
            if (slotd == GearSlot.Forearms)
            {
                if (p.Bone.StartsWith("Left")) continue;
                // The offsets are in body space, applied after the piece frame. The two copies
                // therefore sit 0.06 apart sideways and 0.12 apart along z.
                mesh.Push(Matrix4x4.Translate(new Vector3(0.03f, 0, 0.06f)) * p.Frame);
                Copy(p.Mesh, mesh);
                mesh.Pop();
                mesh.Push(Matrix4x4.Translate(new Vector3(-0.03f, 0, -0.06f)) * p.Frame);
                Copy(p.Mesh, mesh);
                mesh.Pop();
                continue;
            }

            // Boots from off to the side and up, so each of the two held side by side is seen whole, with the cuff up the shin.
            if (slotd == GearSlot.Feet)
            {
                // Only the left boot moves, 0.1 sideways and 0.12 along z in body space; the right
                // boot stays at its frame.
                var off = p.Bone.StartsWith("Left") ? new Vector3(0.1f, 0, 0.12f) : Vector3.zero;
                mesh.Push(Matrix4x4.Translate(off) * p.Frame);
            }
            // Plate arms lowered: each forearm swung down toward the side of the body.
            else if (slotd == GearSlot.Chest && (id.StartsWith("HalfPlate") || id.StartsWith("Plate")) &&
                     (p.Bone.EndsWith("Arm") || p.Bone.EndsWith("ForeArm") || p.Bone.EndsWith("Hand")) &&
                     !p.Bone.EndsWith("UpArm"))
            {
                // EndsWith("Arm") matches both the Arm and ForeArm pieces, and the UpArm exclusion
                // leaves upper-arm plates unturned. Hand pieces turn with them about the same
                // elbow.
                string s = p.Bone.StartsWith("Left") ? "Left" : "Right";
                var elbow = b.P(s + "Arm");
                // d0 runs from the Arm joint to the ForeArm joint. Its x sign picks the side to
                // swing toward, and an exactly zero x counts as positive.
                Vector3 d0 = (b.P(s + "ForeArm") - elbow).normalized;
                float sx = Mathf.Sign(d0.x == 0 ? 1 : d0.x);
                // Half plate hangs at 38°; the rest at 18°.
                float deg = id.StartsWith("HalfPlate") ? 38f : 18f;
                // The target is a unit vector deg degrees off straight down toward that side. At
                // 18 degrees it is about (±0.309, -0.951, 0); at 38 degrees it is about (±0.616,
                // -0.788, 0).
                var target = new Vector3(sx * Mathf.Sin(deg * Mathf.Deg2Rad), -Mathf.Cos(deg * Mathf.Deg2Rad), 0);
                // About the elbow, so the wrist support turns with the vambrace rather than the straps.
                mesh.Push(Matrix4x4.Translate(elbow) * Matrix4x4.Rotate(Quaternion.FromToRotation(d0, target)) *
                          Matrix4x4.Translate(-elbow) * p.Frame);
            }
            else if (slotd == GearSlot.Chest && (id.StartsWith("HalfPlate") || id.StartsWith("Plate")) &&
                     p.Bone.EndsWith("Shoulder"))
            {
                // This uses the same side, direction and target as the arm case, but the turn is
                // about the Shoulder joint.
                string s = p.Bone.StartsWith("Left") ? "Left" : "Right";
                var socket = b.P(s + "Shoulder");
                Vector3 d0 = (b.P(s + "ForeArm") - b.P(s + "Arm")).normalized;
                float sx = Mathf.Sign(d0.x == 0 ? 1 : d0.x);
                float deg = id.StartsWith("HalfPlate") ? 38f : 18f;
                var target = new Vector3(sx * Mathf.Sin(deg * Mathf.Deg2Rad), -Mathf.Cos(deg * Mathf.Deg2Rad), 0);
                // Only part way, about the socket, for a coverplate that rides over the rere of the deltoid.
                Quaternion coverC = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(d0, target), 0.5f);
                // Slerp at 0.5 gives half of the rotation that lowers the arm, so the shoulder
                // piece turns half as far as the forearm pieces.
                mesh.Push(Matrix4x4.Translate(socket) * Matrix4x4.Rotate(coverC) *
                          Matrix4x4.Translate(-socket) * p.Frame);
            }
            // A robe's sleeves hang at the sides rather than straight down.
            else if (FefGearCape.IsRobe(id) && (p.Bone.EndsWith("Arm") || p.Bone.EndsWith("ForeArm") ||
                                                p.Bone.EndsWith("Shoulder")))
            {
                string s = p.Bone.StartsWith("Left") ? "Left" : "Right";
                var a = b.P(s + "Arm");
                // Each sleeve piece turns 32 degrees about the z axis through its Arm joint. The
                // sign flips with the side of x = 0 the joint lies on, so the two sleeves turn as
                // mirror images.
                mesh.Push(Matrix4x4.Translate(a) *
                          Matrix4x4.Rotate(Quaternion.Euler(0, 0, a.x > 0 ? -32f : 32f)) *
                          Matrix4x4.Translate(-a) * p.Frame);
            }
            else
            {
                mesh.Push(p.Frame);
            }

            Copy(p.Mesh, mesh);
            mesh.Pop();
        }

        // Cloth is added after the rigid pieces, under the same root transform. Robes skip it, so
        // their shape comes only from the pieces.
        if (d.Cape != null && !FefGearCape.IsRobe(id))
        {
            FefGearCape.ShowCloth(d.Cape, b, mesh);
        }

        // Pops the root transform pushed above, so every Push in this method is matched by a Pop.
        mesh.Pop();
        return mesh;
    }

    /// <summary>Appends src to dst, sub-mesh by sub-mesh.</summary>
    public static void Copy(GearMesh src, GearMesh dst)
    {
        // A null source adds nothing.
        if (src == null) return;
        GearMesh.CopyParts(src, dst, dst.V.Count);
        // dst already holds vertices, so each source vertex is re-added and map records its new
        // index. src.N and src.UV are read with the same index, so they must be at least as long
        // as src.V.
        var map = new int[src.V.Count];
        for (int i = 0; i < src.V.Count; i++) map[i] = dst.Vert(src.V[i], src.N[i], src.UV[i]);

        for (int s = 0; s < src.T.Count; s++)
        {
            // dst.Sub is called with the source sub-mesh's material, and the index it returns
            // receives that sub-mesh's triangles.
            int ds = dst.Sub(src.Mats[s]);
            var ix = src.T[s];
            // Indices are read in threes, and each one is remapped through map; one or two
            // trailing indices are ignored.
            for (int t = 0; t + 2 < ix.Count; t += 3)
            {
                dst.Tri(ds, map[ix[t]], map[ix[t + 1]], map[ix[t + 2]]);
            }
        }
    }

    private static bool Diag(string piece)
    {
        // An empty BootDiag turns every check off; otherwise a piece name counts when BootDiag
        // contains it.
        return BootDiag.Length > 0 && BootDiag.Contains(piece);
    }

    /// <summary>Measures how far the body surface pokes out of the fitted shaft ellipse at each height up the shaft.</summary>
    private static void MeasurePoke(GearBody b, Matrix4x4 shinM, Func<float, Vector4?> fit, bool left, float k,
        float shaftH)
    {
        // Without body surface points there is nothing to measure, and nothing is logged.
        if (!b.HasSurf) return;
        // The inverse of the shin frame brings the surface points into shaft space. There, y is
        // compared with the sample height and the ellipse lies in x and z.
        Matrix4x4 inv = shinM.inverse;
        var sb = new StringBuilder(
            $"bootmeas poke {(left ? "L" : "R")} k={k:0.000} shaftH={shaftH * 100f:0.0}cm:");
        // Heights run from 0.01k to just below shaftH in steps of 0.03k. With k = 1 and a 0.3
        // shaft, that is 1, 4, up to 28 cm: ten samples.
        for (float s = 0.01f * k; s < shaftH; s += 0.03f * k)
        {
            // fit returns the ellipse center x and z and radii x and z in its four parts, or null,
            // which is logged as none.
            Vector4? fv = fit(s);
            if (!fv.HasValue)
            {
                sb.Append($" [{s * 100f:0} none]");
                continue;
            }

            // The fitted center is given for one side, so it is mirrored in x for the left leg.
            float cx = left ? -fv.Value.x : fv.Value.x;
            float cz = fv.Value.y;
            float rx = fv.Value.z;
            float rz = fv.Value.w;
            int inBand = 0;
            int outside = 0;
            float worst = 0;
            Vector2 worstP = Vector2.zero;
            foreach (Vector3 w in b.Surf)
            {
                Vector3 p = inv.MultiplyPoint3x4(w);
                // A point counts only within 0.01k of the sample height and within 0.12k of the
                // center horizontally.
                if (Mathf.Abs(p.y - s) > 0.01f * k)
                {
                    continue;
                }

                float dx = p.x - cx;
                float dz = p.z - cz;
                if (dx * dx + dz * dz > (0.12f * k) * (0.12f * k))
                {
                    continue;
                }

                inBand++;
                // f is the point's normalised ellipse radius: 1 on the rim and over 1 outside.
                float f = Mathf.Sqrt(dx * dx / (rx * rx) + dz * dz / (rz * rz));
                if (f > 1)
                {
                    outside++;
                    // The overshoot is scaled by the mean radius. With rx 0.05, rz 0.04 and a
                    // point at dx 0.06, dz 0, f is 1.2 and the gap is 0.2 × 0.045 = 0.009, logged
                    // as 0.9 cm.
                    float gap = (f - 1) * 0.5f * (rx + rz);
                    if (gap > worst)
                    {
                        worst = gap;
                        worstP = new Vector2(dx, dz);
                    }
                }
            }

            sb.Append($" [{s * 100f:0}cm r {rx * 100f:0.0}x{rz * 100f:0.0} pts {inBand} out {outside} " +
                      $"max {worst * 100f:0.0}cm at dx{worstP.x * 100f:0.0} dz{worstP.y * 100f:0.0}]");
        }

        // One log line per call, through Jotunn's logger, holds every sampled height.
        Jotunn.Logger.LogInfo(sb.ToString());
    }
}
