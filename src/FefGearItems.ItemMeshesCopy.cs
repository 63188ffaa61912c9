/*
 * Builds procedural meshes for magic gear and attaches the pieces worn on the body to a character.
 * HeldItem draws each wand, staff, horn, necklace, globe and set of pipes at its in-hand scale,
 * with the grip at the origin. PouchMesh, IounStone, QuiverMesh and WingMesh draw the body-slot
 * items, scaled by k. Show wraps these for previews: it centres the result and turns it for an
 * icon or an inventory view. The *On methods start from a GearBody anchor matrix (waist, head or
 * chest), probe the body surface with Reach when HasSurf is set, and hand the finished meshes to
 * GearDesign. The static s_icon flag carries the icon choice from Show into HeldItem, so it must
 * be set before HeldItem runs.
 */
using System.Collections.Generic;
using BepInEx;
using UGUI = UnityEngine.UI;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;

namespace FairyRace
{
    /// <summary>
    /// Static mesh library. It keeps no per-item state except the s_icon flag and the one-time wing
    /// texture registration flag.
    /// </summary>
    public static class FefGearItems
    {
        /// <summary>
        /// Item ids that HeldItem knows how to draw. Any other id reaching HeldItem matches no case
        /// and leaves the mesh empty.
        /// </summary>
        public static readonly string[] Held = {
            "WandFireballs", "WandLightningBolts", "WandParalysis", "WandBinding", "WandWarMage",
            "StaffFire", "StaffFrost", "StaffHealing", "StaffThunderLightning", "StaffWoodlands",
            "StaffStriking", "NecklaceFireballs", "HornBlasting", "Driftglobe", "PipesHaunting" };
        /// <summary>
        /// Ioun stone ids. IounStone gives each a shape and colour, and any id it does not name
        /// falls through to the Regeneration ellipsoid.
        /// </summary>
        public static readonly string[] Ioun = {
            "IounAgility", "IounFortitude", "IounInsight", "IounIntellect",
            "IounLeadership", "IounStrength", "IounProtection", "IounRegeneration" };
        /// <summary>
        /// Quiver ids. QuiverMesh only tests for QuiverEhlonna, so every other id gets the brown
        /// strapped quiver.
        /// </summary>
        public static readonly string[] Quivers = { "EfficientQuiver", "QuiverEhlonna" };

        public const string Pouch = "BagOfHolding";
        public const string Wings = "WingsFlying";

        static readonly GearMat Brass = GearMat.Metal_(new Color(0.78f, 0.6f, 0.3f), 0.65f);
        static readonly GearMat Gold = GearMat.Metal_(GearMat.Gold, 0.65f);
        static readonly GearMat Silver = GearMat.Metal_(GearMat.Silver, 0.8f);
        static readonly GearMat Iron = GearMat.Metal_(new Color(0.35f, 0.35f, 0.37f), 0.5f);
        static readonly GearMat Bone = new GearMat(new Color(0.9f, 0.86f, 0.74f), 0f, 0.45f, 0f);
        /// <summary>
        /// Set by Show and HeldRaw just before HeldItem runs. When true, the staff cases use their
        /// short icon length. Show clears it again only on the Held path.
        /// </summary>
        static bool s_icon;

        static GearMat Wood(float r, float g, float b) { return GearMat.Wood(new Color(r, g, b)); }

        /// <summary>
        /// Builds a held item in its raw in-hand pose, with the grip at the origin and the head
        /// along +Y. It is neither centred nor rotated, and it always uses the full staff length
        /// because s_icon is forced off.
        /// </summary>
        public static GearMesh HeldRaw(string id)
        {
            GearMesh m = new GearMesh();
            s_icon = false;
            HeldItem(m, id);
            return m;
        }

        /// <summary>
        /// Builds a preview mesh for one slot. It draws the item at k = 1, then copies it into a
        /// second mesh under a matrix that moves the bounds centre to the origin and applies a pose
        /// rotation. forIcon selects the icon pose over the plain inventory pose.
        /// </summary>
        public static GearMesh Show(string id, GearSlot slot, bool forIcon)
        {
            GearMesh m = new GearMesh();
            s_icon = forIcon;
            switch (slot)
            {
                case GearSlot.Held:
                    // The finally clears the icon flag even if HeldItem throws, so a later HeldRaw
                    // or attachment never draws a shortened staff.
                    try { HeldItem(m, id); } finally { s_icon = false; }
                    break;
                case GearSlot.Pouch: PouchMesh(m, 1f); break;
                case GearSlot.Ioun: IounStone(m, id, 1f); break;
                case GearSlot.Quiver: QuiverMesh(m, id, 1f); break;
                case GearSlot.Wings:
                    // side takes the values -1 and +1. The two wings are drawn mirrored and offset
                    // 0.03 to either side of the centre line, so their roots sit 0.06 apart.
                    for (int side = -1; side <= 1; side += 2)
                        WingMesh(m, side, 1f, new Vector3(side * 0.03f, 0f, 0f));
                    break;
            }
            // An unknown held id or a slot with no case leaves the mesh empty. It is returned as
            // is, so Bounds is never taken on empty geometry.
            if (m.Empty) return m;
            // Centre the item and turn it so its long axis lies across the view; flat items
            // keep their own orientation (the wings are tipped back to face the camera).
            GearMesh dst = new GearMesh();
            Bounds b = m.Bounds();
            // Flat items are the ones whose shape spreads sideways rather than along one long
            // axis. They skip the -90 or -42 degree roll that lays staffs and wands across the
            // view.
            bool flat = slot == GearSlot.Pouch || slot == GearSlot.Ioun || slot == GearSlot.Wings
                || id == "Driftglobe" || id == "NecklaceFireballs" || id == "PipesHaunting";
            // Matrix order matters. Translate(-b.center) is applied first, then the rotation, so
            // the item turns about its own centre. The icon pose for a long item is a 30 degree
            // yaw followed by a -42 degree roll, which gives a diagonal. In the plain view only
            // the wings get a pose, a -90 degree pitch.
            Quaternion rot = forIcon
                ? (flat ? Quaternion.Euler(12f, -20f, 0f)
                        : Quaternion.Euler(0f, 0f, -42f) * Quaternion.Euler(0f, 30f, 0f))
                : (flat ? (slot == GearSlot.Wings ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity)
                        : Quaternion.Euler(0f, 0f, -90f));
            // The matrix pushed here applies to the geometry copied in by FefGearModels.Copy. Pop
            // restores the stack so that dst carries no leftover transform.
            dst.Push(Matrix4x4.Rotate(rot) * Matrix4x4.Translate(-b.center));
            FefGearModels.Copy(m, dst);
            dst.Pop();
            return dst;
        }

        /// <summary>
        /// Tapered tube from the origin up to len along +Y, with radius r0 at the grip and r1 at
        /// the tip. The final true is passed to Tube for every shaft.
        /// </summary>
        static void Shaft(GearMesh m, float len, float r0, float r1, GearMat mat, int seg = 10)
        {
            m.Tube(Vector3.zero, Vector3.up * len, r0, r1, mat, seg, true);
        }

        // ---------------- Staves / wands / horn (in-hand: grip at the origin, heads at the top) ----
        static void HeldItem(GearMesh m, string id)
        {
            // Cases are keyed by the exact id strings in Held. There is no default, so an
            // unmatched id adds nothing.
            switch (id)
            {
                case "WandFireballs": {
                    float L = 0.34f;
                    Shaft(m, L, 0.011f, 0.0075f, Wood(0.22f, 0.12f, 0.07f));
                    m.Tube(new Vector3(0f, -0.004f, 0f), new Vector3(0f, 0.07f, 0f), 0.0125f, 0.0118f, GearMat.Leather(new Color(0.3f, 0.12f, 0.08f)));   // band
                    List<Vector3> coil = new List<Vector3>();
                    // 61 points (i = 0..60). The angle sweeps 14π, which is seven turns, as the
                    // coil climbs from y 0.08 to 0.30 and its radius shrinks from 0.0105 to 0.0085
                    // to follow the shaft's taper.
                    for (int i = 0; i <= 60; i++)
                    {
                        float f = i / 60f;
                        float ang = f * Mathf.PI * 14;
                        float y = Mathf.Lerp(0.08f, 0.3f, f);
                        float rr = Mathf.Lerp(0.0105f, 0.0085f, f);
                        coil.Add(new Vector3(Mathf.Cos(ang) * rr, y, Mathf.Sin(ang) * rr));
                    }
                    m.Path(coil, u => 0.0012f, GearMat.Metal_(GearMat.Copper, 0.65f), 4);
                    m.Tube(new Vector3(0f, L - 0.01f, 0f), new Vector3(0f, L + 0.004f, 0f), 0.009f, 0.012f, Brass);  // socket
                    Vector3 head = new Vector3(0f, L + 0.018f, 0f);
                    // Three brass claws at 0, 120 and 240 degrees. Each runs from the rim of the
                    // socket, flares out, then curls in above the head so the gem looks gripped.
                    // Their thickness thins from 0.0018 to 0.0008 along the path.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Mathf.PI * 2 * i / 3f;
                        Vector3 c0 = new Vector3(Mathf.Cos(a) * 0.009f, L + 0.003f, Mathf.Sin(a) * 0.009f);
                        m.Path(new[] { c0, c0 + new Vector3(Mathf.Cos(a)*0.006f, 0.01f, Mathf.Sin(a)*0.006f), head + new Vector3(Mathf.Cos(a)*0.004f, 0.012f, Mathf.Sin(a)*0.004f) },
                            u => Mathf.Lerp(0.0018f, 0.0008f, u), Brass, 5, true);
                    }
                    m.Gem(head, Vector3.up, 0.011f, GearMat.Shine(new Color(1f, 0.4f, 0.1f), 1.4f), 8, 0.6f, 0.9f, 0.5f);
                    break; }

                case "WandLightningBolts": {
                    float L = 0.35f;
                    Shaft(m, L, 0.010f, 0.007f, Wood(0.78f, 0.72f, 0.6f));
                    List<Vector3> bolt = new List<Vector3>();
                    // 15 points from y 0.05 to L - 0.03. The angle swaps between +0.5 and -0.5
                    // radians at each step, so the wire zigzags over the front of the shaft rather
                    // than wrapping all the way round.
                    for (int i = 0; i <= 14; i++)
                    {
                        float y = Mathf.Lerp(0.05f, L - 0.03f, i / 14f);
                        float side = (i % 2 == 0) ? 0.5f : -0.5f;
                        float rr = Mathf.Lerp(0.0102f, 0.0074f, i / 14f);
                        bolt.Add(new Vector3(Mathf.Sin(side) * rr, y, Mathf.Cos(side) * rr));
                    }
                    m.Path(bolt, u => 0.0013f, Silver, 4);
                    m.Tube(new Vector3(0f, L - 0.012f, 0f), new Vector3(0f, L + 0.002f, 0f), 0.0085f, 0.0105f, Silver);
                    m.Gem(new Vector3(0f, L + 0.024f, 0f), Vector3.up, 0.008f, GearMat.Shine(new Color(0.6f, 0.82f, 1f), 1.5f), 6, 2.2f, 0.9f, 0.15f);
                    break; }

                case "WandParalysis": {
                    float L = 0.33f;
                    Shaft(m, L, 0.0095f, 0.0075f, Bone);
                    // Nine bone rings at y = 0.04 + i·0.031, which ends at 0.288 for i = 8, still
                    // below L = 0.33. Each ring radius is interpolated by y/L, so the rings follow
                    // the shaft's taper from 0.0098 down toward 0.0078.
                    for (int i = 0; i < 9; i++)
                    {
                        float y = 0.04f + i * 0.031f;
                        m.Torus(new Vector3(0f, y, 0f), Vector3.up, Mathf.Lerp(0.0098f, 0.0078f, y / L), 0.0022f, Bone, 14, 5);
                    }
                    Vector3 hd = new Vector3(0f, L + 0.012f, 0f);
                    m.Ball(hd, 0.012f, new GearMat(new Color(0.92f, 0.9f, 0.82f), 0f, 0.7f, 0f), 14);
                    // A green cabochon on the front of the bone ball, with a smaller dark one laid
                    // 0.0032 further forward on top of it.
                    m.Cabochon(hd + Vector3.forward * 0.009f, Vector3.forward, 0.0065f, 0.0065f, 0.004f, GearMat.Shine(new Color(0.3f, 0.95f, 0.35f), 1.1f), 12);
                    m.Cabochon(hd + Vector3.forward * 0.0122f, Vector3.forward, 0.0028f, 0.0028f, 0.0012f, new GearMat(new Color(0.02f, 0.03f, 0.02f), 0f, 0.95f, 0f), 8);
                    break; }

                case "WandBinding": {
                    float L = 0.34f;
                    Shaft(m, L, 0.0105f, 0.0078f, Wood(0.07f, 0.06f, 0.07f));
                    for (int i = 0; i < 18; i++)
                    {
                        // 18 links spread over f = 0..1 (i/17, so both ends are included). The
                        // angle sweeps 7π, which is three and a half turns around the shaft, while
                        // the radius tapers from 0.0112 to 0.0086.
                        float f = i / 17f;
                        float ang = f * Mathf.PI * 7;
                        float y = Mathf.Lerp(0.06f, L - 0.04f, f);
                        float rr = Mathf.Lerp(0.0112f, 0.0086f, f);
                        Vector3 c = new Vector3(Mathf.Cos(ang) * rr, y, Mathf.Sin(ang) * rr);
                        Vector3 tangent = new Vector3(-Mathf.Sin(ang), 0.35f, Mathf.Cos(ang));
                        // Every other ring is turned a quarter around the spiral, so neighbouring
                        // links cross each other like a chain.
                        Vector3 axis = tangent.normalized;
                        Vector3 side = (i % 2 == 0) ? new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) : Vector3.Cross(axis, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)));
                        // This Torus overload takes two scaled axis vectors, 0.0045 along the
                        // spiral tangent and 0.003 across it, so each link is an oval stretched
                        // along the direction of the chain.
                        m.Torus(c, axis * 0.0045f, Vector3.Cross(side, axis).normalized * 0.003f, 0.0011f, Silver, 10, 4);
                    }
                    m.Tube(new Vector3(0f, L - 0.01f, 0f), new Vector3(0f, L + 0.003f, 0f), 0.0085f, 0.011f, Silver);
                    m.Gem(new Vector3(0f, L + 0.012f, 0f), Vector3.up, 0.0085f, GearMat.Gem(new Color(0.6f, 0.25f, 0.95f), 0.9f), 8, 0.45f, 0.9f, 0.55f);
                    break; }

                case "WandWarMage": {
                    float L = 0.32f;
                    Shaft(m, L, 0.0105f, 0.008f, Wood(0.45f, 0.3f, 0.18f));
                    m.Tube(new Vector3(0f, -0.006f, 0f), new Vector3(0f, 0.09f, 0f), 0.0122f, 0.0118f, GearMat.Leather(new Color(0.18f, 0.12f, 0.08f)));
                    m.Ball(new Vector3(0f, -0.008f, 0f), 0.012f, GearMat.Metal_(GearMat.Steel, 0.65f), 10);
                    m.Box(new Vector3(0f, 0.095f, 0f), new Vector3(0.05f, 0.007f, 0.012f), GearMat.Metal_(GearMat.Steel, 0.65f));     // crossguard
                    m.Tube(new Vector3(0f, L - 0.015f, 0f), new Vector3(0f, L, 0f), 0.0085f, 0.010f, Gold);
                    List<Vector2> star = new List<Vector2>();
                    // Ten points starting at π/2, with radius alternating between 0.018 and 0.007.
                    // This gives a five-pointed star with one point straight up, which Plate
                    // extrudes 0.005 thick in the X-Y plane above the shaft.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = Mathf.PI / 2 + i * Mathf.PI * 2 / 10;
                        float r = (i % 2 == 0) ? 0.018f : 0.007f;
                        star.Add(new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
                    }
                    m.Plate(star, new Vector3(0f, L + 0.016f, 0f), Vector3.right, Vector3.up, 0.005f, GearMat.Shine(new Color(1f, 0.85f, 0.35f), 1.1f));
                    break; }

                case "StaffFire": {
                    // Flame held in a cage of wooden prongs. The icon pose is slantwise: keep the staff compact
                    // so the flame remains inside the icon camera.
                    float L = s_icon ? 0.67499995f : 1.5f;
                    GearMat wood = Wood(0.12f, 0.07f, 0.05f);
                    Shaft(m, L, 0.020f, 0.017f, wood);
                    m.Tube(new Vector3(0f, -0.010f, 0f), new Vector3(0f, 0.05f, 0f), 0.021f, 0.020f, Iron);
                    Vector3 fire = new Vector3(0f, L + 0.090f, 0f);
                    // Four wooden prongs at 90 degree steps. Each leaves the shaft top, bows out
                    // to 0.06 from the axis beside the flame, and closes back to 0.008 above it.
                    // This forms a cage whose tips meet 0.12 over the flame centre.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = Mathf.PI * 0.5f * i;
                        Vector3 side = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        m.Path(new[] { new Vector3(0f, L - 0.02f, 0f) + side * 0.012f,
                                        new Vector3(0f, L + 0.04f, 0f) + side * 0.050f,
                                        fire + side * 0.060f + Vector3.up * 0.020f,
                                        fire + side * 0.030f + Vector3.up * 0.090f,
                                        fire + side * 0.008f + Vector3.up * 0.12f },
                            u => Mathf.Lerp(0.011f, 0.003f, u), wood, 6, true);
                    }
                    m.Ball(fire, 0.040f, GearMat.Shine(new Color(1f, 0.38f, 0.08f), 1.8f), 14);
                    m.Ball(fire, 0.025f, GearMat.Shine(new Color(1f, 0.85f, 0.40f), 2.2f), 10);
                    // Six copper leaf plates ring the shaft 0.16 below its top. Each faces
                    // outward, with its width along the tangent and its height along +Y.
                    for (int j = 0; j < 6; j++)
                    {
                        float ang = j * Mathf.PI * 2 / 6;
                        List<Vector2> f = new List<Vector2> {
                            new Vector2(0f, 0.06f), new Vector2(0.014f, 0.02f),
                            new Vector2(0.010f, 0f), new Vector2(-0.010f, 0f), new Vector2(-0.006f, 0.03f) };
                        Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        m.Plate(f, new Vector3(0f, L - 0.16f, 0f) + outward * 0.020f, Vector3.Cross(Vector3.up, outward), Vector3.up, 0.004f, GearMat.Metal_(new Color(0.55f, 0.2f, 0.08f), 0.5f), false);
                    }
                    break; }

                case "StaffFrost": {
                    float L = s_icon ? 0.67499995f : 1.5f;
                    Shaft(m, L, 0.019f, 0.016f, Wood(0.72f, 0.80f, 0.86f));
                    for (int i = 0; i < 4; i++)
                        m.Torus(new Vector3(0f, (0.35f + i * 0.33f) * L / 1.5f, 0f), Vector3.up, 0.0185f, 0.004f, Silver, 16, 5);
                    Vector3 ice = new Vector3(0f, L, 0f);
                    GearMat geo = GearMat.Gem(new Color(0.65f, 0.9f, 1f), 0.9f);
                    m.Gem(ice + Vector3.up * 0.09f, Vector3.up, 0.024f, geo, 6, 3.4f, 1.2f, 0.12f);
                    // Six smaller crystals around the central spike, offset 0.3 radians. Each is
                    // tilted outward by normalising (0.45·cos, 1, 0.45·sin), about 24 degrees off
                    // vertical, and is set 0.05 from the top along that tilt.
                    for (int j = 0; j < 6; j++)
                    {
                        float a = Mathf.PI * 2 * j / 6f + 0.3f;
                        Vector3 r = new Vector3(Mathf.Cos(a) * 0.45f, 1f, Mathf.Sin(a) * 0.45f).normalized;
                        m.Gem(ice + r * 0.050f, r, 0.014f, geo, 5, 3f, 1f, 0.12f);
                    }
                    m.Lathe(ice - Vector3.up * 0.02f, Vector3.up, new[] { new Vector2(0.017f, 0f), new Vector2(0.030f, 0.03f), new Vector2(0.026f, 0.04f) }, Silver, 12);
                    break; }

                case "StaffHealing": {
                    float L = s_icon ? 0.65250003f : 1.45f;
                    Shaft(m, L, 0.018f, 0.016f, Wood(0.88f, 0.86f, 0.8f));
                    // Twelve dark slats down one side of the shaft, at heights written for a 1.45
                    // staff and scaled by L/1.45 so they stay spread over the same fraction of an
                    // icon staff.
                    for (int i = 0; i < 12; i++)
                        m.Box(new Vector3(0.017f, (0.10f + i * 0.11f) * L / 1.45f, 0f), new Vector3(0.002f, 0.004f, 0.012f), GearMat.Wood(new Color(0.15f, 0.13f, 0.12f)));
                    Vector3 c = new Vector3(0f, L + 0.075f, 0f);
                    m.Torus(c, Vector3.forward, 0.065f, 0.008f, Gold, 32, 6);
                    m.Tube(new Vector3(0f, L - 0.01f, 0f), c - Vector3.up * 0.062f, 0.016f, 0.010f, Gold);
                    // Green gem set in the ring, facing both ways
                    m.Gem(c, Vector3.forward, 0.026f, GearMat.Shine(new Color(0.45f, 1f, 0.55f), 1.2f), 10, 0.6f, 0.6f, 0.5f);
                    // The same back-facing gem is added on each of two passes.
                    for (int w = 0; w < 2; w++)
                        m.Gem(c, -Vector3.forward, 0.026f, GearMat.Shine(new Color(0.45f, 1f, 0.55f), 1.2f), 10, 0.6f, 0.6f, 0.5f);
                    GearMat lea = GearMat.Leather(new Color(0.3f, 0.6f, 0.25f));
                    // Five leather leaves spaced 72 degrees apart around the shaft top. Each is
                    // tipped outward and upward by a normal of (cos, 0.6, sin).
                    for (int wside = 0; wside < 5; wside++) {
                        float a = Mathf.PI * 2 * wside / 5f;
                        Vector3 n = new Vector3(Mathf.Cos(a), 0.6f, Mathf.Sin(a)).normalized;
                        List<Vector2> wing = new List<Vector2> { new Vector2(0f, 0.05f), new Vector2(0.014f, 0.02f), new Vector2(0f, 0f), new Vector2(-0.014f, 0.02f) };
                        m.Plate(wing, new Vector3(0f, L - 0.02f, 0f) + new Vector3(Mathf.Cos(a)*0.018f, 0f, Mathf.Sin(a)*0.018f), Vector3.Cross(Vector3.up, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))), n, 0.002f, lea, false);
                    }
                    break; }

                case "StaffThunderLightning": {
                    float L = s_icon ? 0.67499995f : 1.5f;
                    GearMat wood = Wood(0.36f, 0.25f, 0.15f);
                    Shaft(m, L, 0.020f, 0.018f, wood);
                    m.Tube(new Vector3(0f, -0.02f, 0f), new Vector3(0f, 0.06f, 0f), 0.016f, 0.022f, Iron);
                    for (int i = 0; i < 3; i++)
                        m.Torus(new Vector3(0f, (0.5f + i * 0.35f) * L / 1.5f, 0f), Vector3.up, 0.0205f, 0.005f, Iron, 16, 5);
                    // Two horns, mirrored on ±X, rise 0.2 from the shaft top and bow out to 0.055
                    // at their widest. They frame the glowing ball at L + 0.12.
                    for (int s = -1; s <= 1; s += 2)
                        m.Path(new[] { new Vector3(0f, L - 0.02f, 0f), new Vector3(s * 0.04f, L + 0.05f, 0f), new Vector3(s * 0.055f, L + 0.13f, 0f), new Vector3(s * 0.03f, L + 0.2f, 0f) },
                            u => Mathf.Lerp(0.014f, 0.005f, u), wood, 6, true);
                    Vector3 hd = new Vector3(0f, L + 0.12f, 0f);
                    m.Ball(hd, 0.030f, GearMat.Shine(new Color(0.55f, 0.75f, 1f), 1.8f), 14);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        List<Vector3> bolt = new List<Vector3>();
                        // Seven points step 0.008 further out along X each time and flip ±0.008 in
                        // Y. This gives a zigzag spark 0.048 long reaching sideways from the ball,
                        // one toward each side.
                        for (int i = 0; i <= 6; i++)
                            bolt.Add(hd + new Vector3(s * 0.008f * i, (i % 2 == 0) ? 0.008f : -0.008f, 0f));
                        m.Path(bolt, u => 0.002f, GearMat.Shine(new Color(0.85f, 0.95f, 1f), 2.0f), 4, true);
                    }
                    break; }

                case "StaffWoodlands": {
                    float L = s_icon ? 0.65250003f : 1.45f;
                    GearMat wood = Wood(0.32f, 0.24f, 0.14f);
                    List<Vector3> trunk = new List<Vector3>();
                    // 17 points up to y = L. sin(f·11) and cos(f·7) use unrelated frequencies, so
                    // the trunk wanders without repeating. The radius function adds a 15% ripple,
                    // sin(u·40), on top of the 0.022 to 0.016 taper to make it look gnarled.
                    for (int i = 0; i <= 16; i++)
                    {
                        float f = i / 16f;
                        trunk.Add(new Vector3(Mathf.Sin(f * 11) * 0.012f, f * L, Mathf.Cos(f * 7) * 0.01f));
                    }
                    m.Path(trunk, u => Mathf.Lerp(0.022f, 0.016f, u) * (1f + 0.15f * Mathf.Sin(u * 40f)), wood, 8, true);
                    List<Vector3> sap = new List<Vector3>();
                    // 51-point vine spiral (4.5 turns, 9π) at radius 0.021, just outside the
                    // trunk. The leaf loop below indexes into this list, so its length must stay
                    // at least 43.
                    for (int i = 0; i <= 50; i++)
                    {
                        float f = i / 50f;
                        float a = f * Mathf.PI * 9;
                        float y = Mathf.Lerp(0.2f, L - 0.05f, f);
                        sap.Add(new Vector3(Mathf.Cos(a) * 0.021f, y, Mathf.Sin(a) * 0.021f));
                    }
                    m.Path(sap, u => 0.0025f, GearMat.Leather(new Color(0.22f, 0.4f, 0.16f)), 4);
                    GearMat ivy = GearMat.Leather(new Color(0.28f, 0.55f, 0.2f));
                    for (int i = 0; i < 14; i++)
                    {
                        // Leaves sit on every third vine point from index 3: 3, 6, … up to 42 for
                        // i = 13. Each plate is pushed 0.004 outward from the axis and tilted
                        // halfway between up and out.
                        Vector3 c = sap[3 + i * 3];
                        Vector3 out_ = new Vector3(c.x, 0f, c.z).normalized;
                        List<Vector2> leaf = new List<Vector2> { new Vector2(0f, 0.022f), new Vector2(0.012f, 0.010f), new Vector2(0.006f, 0f), new Vector2(-0.006f, 0f), new Vector2(-0.012f, 0.010f) };
                        m.Plate(leaf, c + out_ * 0.004f, Vector3.Cross(Vector3.up, out_), (Vector3.up + out_).normalized, 0.0015f, ivy, false);
                    }
                    // The crown grows from the trunk's last point, not from a fixed height,
                    // because the trunk's end point wanders off-axis.
                    Vector3 ball = trunk[trunk.Count - 1];
                    for (int p = 0; p < 5; p++)
                    {
                        float a = Mathf.PI * 2 * p / 5f;
                        m.Path(new[] { ball, ball + new Vector3(Mathf.Cos(a) * 0.03f, 0.04f, Mathf.Sin(a) * 0.03f), ball + new Vector3(Mathf.Cos(a) * 0.02f, 0.09f, Mathf.Sin(a) * 0.02f) },
                            u => Mathf.Lerp(0.006f, 0.002f, u), wood, 5, true);
                    }
                    Vector3 acorn = ball + Vector3.up * 0.06f;
                    m.Ellipsoid(acorn, Vector3.right * 0.018f, Vector3.up * 0.024f, Vector3.forward * 0.018f, GearMat.Metal_(GearMat.Gold, 0.65f), 12, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Ellipsoid(acorn + Vector3.up * 0.012f, Vector3.right * 0.02f, Vector3.up * 0.012f, Vector3.forward * 0.02f, Wood(0.40f, 0.30f, 0.16f), 12, 0, Mathf.PI / 2);
                    break; }

                case "StaffStriking": {
                    float L = s_icon ? 0.69749993f : 1.55f;
                    Shaft(m, L, 0.02f, 0.018f, Wood(0.16f, 0.09f, 0.08f), 12);
                    // Gold bands along the shaft, paired at the joints.
                    float[] band = { 0.02f, 0.5f * L / 1.55f, 0.52f * L / 1.55f, 1f * L / 1.55f, 1.02f * L / 1.55f, L - 0.04f };
                    for (int i = 0; i < band.Length; i++)
                        m.Torus(new Vector3(0f, band[i], 0f), Vector3.up, 0.021f, 0.004f, Gold, 18, 5);
                    m.Lathe(new Vector3(0f, L - 0.03f, 0f), Vector3.up, new[] { new Vector2(0.018f, 0f), new Vector2(0.030f, 0.03f), new Vector2(0.022f, 0.05f) }, Gold, 14);
                    // Round gem head held by four gold prongs.
                    Vector3 lp = new Vector3(0f, L + 0.07f, 0f);
                    m.Ball(lp, 0.045f, GearMat.Gem(new Color(0.55f, 0.25f, 1f), 1.3f), 18);
                    for (int i = 0; i < 4; i++)
                    {
                        // Four prongs at 45, 135, 225 and 315 degrees (0.785 ≈ π/4). They sit
                        // between the axes and are curved to hug the 0.045 gem ball from below to
                        // above.
                        float a = Mathf.PI / 2 * i + 0.785f;
                        Vector3 o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        m.Path(new[] { new Vector3(0f, L + 0.02f, 0f) + o * 0.02f, lp + o * 0.05f - Vector3.up * 0.02f, lp + o * 0.048f + Vector3.up * 0.03f, lp + o * 0.025f + Vector3.up * 0.045f },
                            u => Mathf.Lerp(0.006f, 0.0025f, u), Gold, 6, true);
                    }
                    m.Gem(lp + Vector3.up * 0.06f, Vector3.up, 0.012f, GearMat.Shine(new Color(1f, 0.95f, 0.8f), 1.5f), 4, 1.2f, 1.2f, 0.1f);
                    break; }

                case "NecklaceFireballs": {
                    // Necklace laid out in a loop, beads hanging at the bottom
                    List<Vector3> loop = new List<Vector3>();
                    // 41 points going all the way round (a = 0 to 2π), so the loop closes. The
                    // term -(1 - cos a)·0.02 drops the bottom by up to 0.04, making the loop an
                    // egg shape rather than an ellipse.
                    for (int i = 0; i <= 40; i++)
                    {
                        float a = i / 40f * Mathf.PI * 2;
                        loop.Add(new Vector3(Mathf.Sin(a) * 0.09f, Mathf.Cos(a) * 0.11f - (1 - Mathf.Cos(a)) * 0.02f, 0f));
                    }
                    m.Path(loop, u => 0.0025f, Gold, 5);
                    // Five beads around a = π, the bottom of the loop, spaced 0.35 radians apart.
                    // Each hangs 0.016 below the loop point with the same formula on a short gold
                    // wire. The middle bead (i = 2) is the largest.
                    for (int i = 0; i < 5; i++)
                    {
                        float a = Mathf.PI + (i - 2) * 0.35f;
                        Vector3 c = new Vector3(Mathf.Sin(a) * 0.09f, Mathf.Cos(a) * 0.11f - (1 - Mathf.Cos(a)) * 0.02f - 0.016f, 0f);
                        m.Tube(c + Vector3.up * 0.016f, c + Vector3.up * 0.008f, 0.0015f, 0.0015f, Gold, 5);
                        m.Ball(c, i == 2 ? 0.014f : 0.011f, GearMat.Shine(new Color(1f, 0.45f, 0.1f), 1.6f), 12);
                    }
                    break; }

                case "HornBlasting": {
                    List<Vector3> curve = new List<Vector3>();
                    // 21 points curving through 1.1π about a 0.12 radius while rising 0.1 and
                    // drifting 0.03 in Z, so the horn spirals slightly out of plane.
                    for (int i = 0; i <= 20; i++)
                    {
                        float f = i / 20f;
                        float ang = f * Mathf.PI * 1.1f;
                        curve.Add(new Vector3(Mathf.Sin(ang) * 0.12f, -Mathf.Cos(ang) * 0.12f + f * 0.1f, f * 0.03f));
                    }
                    // The radius grows with u² from 0.008 to 0.045, so the horn stays narrow most
                    // of the way and flares near the bell.
                    m.Path(curve, u => Mathf.Lerp(0.008f, 0.045f, u * u), Bone, 12);
                    Vector3 mouth = curve[curve.Count - 1];
                    Vector3 fwd = (curve[curve.Count - 1] - curve[curve.Count - 2]).normalized;
                    m.Torus(mouth, fwd, 0.045f, 0.005f, GearMat.Metal_(GearMat.Bronze, 0.65f), 24, 5);
                    // Band indices need neighbours on both sides (band ± 1), so they must stay
                    // within 1..19. Each band uses the same u² radius formula as the horn plus
                    // 0.001, so it sits just outside the surface at that point.
                    foreach (int band in new[] { 6, 11, 15 })
                    {
                        Vector3 axis = (curve[band + 1] - curve[band - 1]).normalized;
                        float u = band / 20f;
                        m.Torus(curve[band], axis, Mathf.Lerp(0.008f, 0.045f, u * u) + 0.001f, 0.0028f, GearMat.Metal_(GearMat.Bronze, 0.65f), 18, 4);
                    }
                    // Mouthpiece: a short tube extending 0.02 backward from the first curve point
                    // along the reverse of the first segment.
                    m.Tube(curve[0] - (curve[1]-curve[0]).normalized*0.02f, curve[0], 0.007f, 0.009f, GearMat.Metal_(GearMat.Bronze, 0.65f), 10, true);
                    break; }

                case "Driftglobe": {
                    Vector3 gem = new Vector3(0f, 0.06f, 0f);
                    m.Ball(gem, 0.05f, new GearMat(new Color(0.8f, 0.92f, 1f), 0.1f, 0.98f, 0.35f), 18);
                    m.Ball(gem, 0.022f, GearMat.Shine(new Color(1f, 0.97f, 0.8f), 2.2f), 12);
                    m.Torus(gem - Vector3.up * 0.03f, Vector3.up, 0.04f, 0.004f, GearMat.Metal_(GearMat.Bronze, 0.65f), 24, 5);
                    // Each foot leans inward, from radius 0.04 at the ring height (y 0.03) down to
                    // radius 0.03 on the ground plane (y 0).
                    for (int i = 0; i < 3; i++)          // three little feet under the ring
                    {
                        float a = Mathf.PI * 2 * i / 3f;
                        m.Tube(new Vector3(Mathf.Cos(a) * 0.04f, 0.03f, Mathf.Sin(a) * 0.04f), new Vector3(Mathf.Cos(a) * 0.03f, 0f, Mathf.Sin(a) * 0.03f), 0.003f, 0.0035f, GearMat.Metal_(GearMat.Bronze, 0.65f), 6, true);
                    }
                    break; }

                case "PipesHaunting":
                    // Seven pipes centred on x = 0 (x from -0.051 to 0.051). Lengths drop by 0.016
                    // each, from 0.17 to 0.074, and every top is aligned at y 0.10 so the pipes
                    // step down in length only at their bottoms.
                    for (int i = 0; i < 7; i++)
                    {
                        float len = 0.17f - i * 0.016f;
                        float x = (i - 3) * 0.017f;
                        m.Tube(new Vector3(x, 0.10f - len, 0f), new Vector3(x, 0.10f, 0f), 0.0075f, 0.0075f, Bone, 10);
                        m.Tube(new Vector3(x, 0.10f, 0f), new Vector3(x, 0.1005f, 0f), 0.0045f, 0.0045f, new GearMat(new Color(0.08f, 0.06f, 0.05f), 0f, 0.1f, 0f), 8, true); // dark intake end
                    }
                    // Two leather bands run across the whole row, at y 0.075 and 0.040. The
                    // shortest pipe reaches down to y 0.026, so both bands cross every pipe.
                    foreach (float y in new[] { 0.075f, 0.040f })
                        m.Box(new Vector3(0f, y, 0f), new Vector3(0.13f, 0.012f, 0.018f), GearMat.Leather(new Color(0.18f, 0.1f, 0.08f)));
                    break;
            }
        }

        // ---------------- Slot pieces (items on the body) ----------------

        public static void PouchMesh(GearMesh m, float k)
        {
            // Drawn with the mouth at the origin and the bag hanging down -Y. Every length is
            // multiplied by k, so k = 1 is the preview size.
            GearMat hide = GearMat.Leather(new Color(0.42f, 0.26f, 0.15f));
            GearMat dark = GearMat.Leather(new Color(0.22f, 0.13f, 0.08f));
            List<Vector2> prof = new List<Vector2>();
            foreach (var p in new[] { new Vector2(0f, -0.130f), new Vector2(0.040f, -0.125f), new Vector2(0.065f, -0.100f), new Vector2(0.072f, -0.065f),
                                      new Vector2(0.066f, -0.035f), new Vector2(0.045f, -0.012f), new Vector2(0.030f, -0.004f), new Vector2(0.036f, 0.006f), new Vector2(0.034f, 0.016f) })
                prof.Add(p * k);
            m.Lathe(Vector3.zero, Vector3.up, prof, hide, 16, 1f, 0.72f);
            m.Torus(new Vector3(0f, -0.006f * k, 0f), Vector3.up, 0.031f * k, 0.0035f * k, dark, 18, 5);   // cinch
            for (int i = -1; i <= 1; i += 2)                                                              // tie cords at the cinch
                m.Path(new[] { new Vector3(i*0.010f*k, -0.006f*k, 0.022f*k), new Vector3(i*0.016f*k, -0.030f*k, 0.040f*k), new Vector3(i*0.014f*k, -0.055f*k, 0.050f*k) }, u => 0.0022f * k, dark, 4, true);
            // Leather flap over the front of the mouth, held by a small silver clasp.
            var flap = new List<Vector2>();
            foreach (var p in new[] { new Vector2(-.045f, 0f), new Vector2(.045f, 0f), new Vector2(.040f, -.045f), new Vector2(.000f, -.062f), new Vector2(-.040f, -.045f) })
                flap.Add(p * k);
            // The flap hangs from just below the mouth on the front (+Z) and tips forward by
            // normalising (0, 0.95, 0.3).
            m.Plate(flap, new Vector3(0f, -0.012f * k, 0.052f * k), Vector3.right, (Vector3.up * 0.95f + Vector3.forward * 0.3f).normalized, 0.004f * k, dark);
            Vector3 clasp = new Vector3(0f, -0.065f * k, 0.066f * k);
            m.Cabochon(clasp, Vector3.forward, 0.012f * k, 0.012f * k, 0.004f * k, GearMat.Metal_(GearMat.Silver, 0.8f), 14);
            m.Cabochon(clasp + Vector3.forward * 0.004f * k, Vector3.forward, 0.006f * k, 0.006f * k, 0.002f * k, GearMat.Shine(new Color(0.55f, 0.4f, 1f), 1.2f), 10);
            m.Box(new Vector3(0f, 0.012f * k, -0.026f * k), new Vector3(0.026f * k, 0.032f * k, 0.005f * k), dark);                       // cord loop behind
        }

        /// <summary>
        /// Hangs the pouch on the hips. It starts from the waist matrix, measures how far the hip
        /// surface reaches sideways, and places the pouch just beyond that.
        /// </summary>
        public static void PouchOn(GearDesign d, GearBody b)
        {
            float k = b.K; Matrix4x4 w = b.Waist();
            float y = -0.02f * k;
            // Stand just off the hip's silhouette so the pouch hangs beside the hip instead of
            // merging with the body.
            float x = 0.17f * k;
            // Reach is probed outward along +X from just behind the waist centre. A NaN result
            // keeps the 0.17·k default.
            if (b.HasSurf)
            {
                float reach = b.Reach(w, new Vector3(0f, y, -0.02f * k), Vector3.right, 0.04f * k, 0.98f, 0.30f * k);
                // Caps a measured reach at 0.26·k. For example, with k = 1 a reach of 0.31 becomes
                // 0.26.
                if (!float.IsNaN(reach) && reach > 0.26f * k) reach = 0.26f * k;
                if (!float.IsNaN(reach)) x = reach;
            }
            // The final clamp also bounds the default and small readings. With k = 1 a reach of
            // 0.05 becomes 0.10, so the pouch never ends up inside the waist.
            x = Mathf.Clamp(x, 0.10f * k, 0.26f * k);
            Vector3 at = new Vector3(x + 0.035f * k, y + 0.01f * k, -0.03f * k);
            // Translate first places the pouch beside the hip. The 100 degree yaw turns its front
            // (+Z) outward, and the 6 degree roll lets it hang slightly.
            Matrix4x4 m = w * Matrix4x4.Translate(at) * Matrix4x4.Rotate(Quaternion.Euler(0f, 100f, 6f));
            GearMesh mesh = new GearMesh(); PouchMesh(mesh, k);
            // The tune matrix from FefGearTune is multiplied last, so it acts in the pouch's own
            // space after placement.
            d.Add("Hips", "pouch", m * FefGearTune.Get("pouch"), mesh);
        }

        /// <summary>
        /// k scales the stone radius, s = 0.022·k, which keeps stones the same relative size on any
        /// body. Only IounIntellect and IounLeadership go through Marbled. The others are a single
        /// ball, ellipsoid or gem.
        /// </summary>
        public static void IounStone(GearMesh m, string id, float k)
        {
            float s = 0.022f * k;                                    // item radius
            switch (id)
            {
                case "IounAgility":
                    m.Ball(Vector3.zero, s, GearMat.Shine(new Color(0.75f, 0.06f, 0.08f), 0.9f), 16); break;
                case "IounFortitude":
                    m.Ellipsoid(Vector3.zero, Vector3.right * s * 1.2f, Vector3.up * s * 0.8f, Vector3.forward * s * 0.8f, GearMat.Gem(new Color(1f, 0.55f, 0.7f), 0.9f), 4, -Mathf.PI / 2, Mathf.PI / 2); break;
                case "IounInsight":
                    m.Ball(Vector3.zero, s, GearMat.Shine(new Color(0.35f, 0.65f, 1f), 1.6f), 16); break;
                case "IounIntellect":
                    Marbled(m, s, new Color(0.8f, 0.1f, 0.12f), new Color(0.15f, 0.3f, 0.95f)); break;
                case "IounLeadership":
                    Marbled(m, s, new Color(1f, 0.55f, 0.7f), new Color(0.3f, 0.85f, 0.45f)); break;
                case "IounStrength":
                    m.Ellipsoid(Vector3.zero, Vector3.right * s * 1.2f, Vector3.up * s * 0.8f, Vector3.forward * s * 0.8f, GearMat.Gem(new Color(0.6f, 0.82f, 1f), 0.9f), 4, -Mathf.PI / 2, Mathf.PI / 2); break;
                case "IounProtection":
                    m.Gem(Vector3.zero, Vector3.up, s, GearMat.Gem(new Color(0.85f, 0.55f, 0.6f), 0.7f), 3, 1.4f, 1.4f, 0.2f); break;
                // Catches IounRegeneration and also any id not named above, drawing a tall pearly
                // ellipsoid (0.6·s wide, 1.5·s high).
                default:   // Regeneration
                    m.Ellipsoid(Vector3.zero, Vector3.right * s * 0.6f, Vector3.up * s * 1.5f, Vector3.forward * s * 0.6f, new GearMat(new Color(0.96f, 0.95f, 0.92f), 0.2f, 0.95f, 0.8f), 12,  -Mathf.PI / 2, Mathf.PI / 2); break;
            }
        }

        /// <summary>
        /// Draws a sphere as six 60 degree longitude wedges, alternating colours a and b. Each
        /// wedge is a partial Ellipsoid bounded by lon0..lon1, drawn under the same tilt so the
        /// wedges line up into one ball.
        /// </summary>
        static void Marbled(GearMesh m, float r, Color a, Color b)
        {
            for (int i = 0; i < 6; i++)
            {
                float lon0 = Mathf.PI * 2 * i / 6f, lon1 = Mathf.PI * 2 * (i + 1) / 6f;
                GearMat half = GearMat.Shine(i % 2 == 0 ? a : b, 0.85f);
                m.Push(Matrix4x4.Rotate(Quaternion.Euler(35f, 0f, 25f)));     // tilt so the seams aren't polar
                m.Ellipsoid(Vector3.zero, Vector3.right*r, Vector3.up*r, Vector3.forward*r, half, 18, -Mathf.PI/2, Mathf.PI/2, 0, lon0, lon1);
                m.Pop();
            }
        }

        /// <summary>
        /// Sets a stone orbiting above the head. It fits an ellipsoid to the head surface when one
        /// is available, then places the stone on a circle above the brow.
        /// </summary>
        public static void IounOn(GearDesign d, GearBody b, string id)
        {
            float k = b.K; Matrix4x4 h = b.Head();
            Vector3 cc = new Vector3(0f, 0.09f * k, 0.018f * k);
            float rr = 0.09f * k, ry = 0.112f * k, rz = 0.102f * k;
            // FitHead may overwrite the centre and radii. Without a surface, the default head
            // ellipsoid is used.
            if (b.HasSurf) FefGearModels.FitHead(b, h, ref cc, ref rr, ref ry, ref rz);
            Vector3 local = cc + Vector3.up * ry * 0.55f;                        // orbit centre, above the brow
            // With the default radii, radius = max(0.09, 0.102)·k + 0.11·k = 0.212·k. The orbit
            // centre sits 0.55 × 0.112·k = 0.0616·k above the head centre.
            float radius = Mathf.Max(rr, rz) + 0.11f * k;                        // orbit radius, clear of the head
            GearMesh mesh = new GearMesh();
            IounStone(mesh, id, k);
            // The stone starts on +X of the orbit centre. The orbit centre and up axis are
            // converted to head-space with MultiplyPoint3x4 and MultiplyVector, separately from
            // the piece matrix.
            Matrix4x4 m = h * Matrix4x4.Translate(local + new Vector3(radius, 0f, 0f));
            d.AddOrbit("Head", "ioun", m * FefGearTune.Get("ioun"), mesh, h.MultiplyPoint3x4(local), h.MultiplyVector(Vector3.up), 75f);
        }

        /// <summary>
        /// Quiver mouth at the top (y = H = 0.5·k), base at the origin. QuiverEhlonna is green with
        /// gold runes and 14 white-fletched arrows. Any other id is brown with brass, two back
        /// straps and 9 red-fletched arrows.
        /// </summary>
        public static void QuiverMesh(GearMesh m, string id, float k)
        {
            bool green = id == "QuiverEhlonna";
            GearMat hide = green ? GearMat.Leather(new Color(0.16f, 0.32f, 0.17f)) : GearMat.Leather(new Color(0.5f, 0.33f, 0.18f));
            GearMat gold = green ? GearMat.Metal_(GearMat.Gold, 0.65f) : GearMat.Metal_(new Color(0.78f, 0.6f, 0.3f), 0.65f);
            float H = 0.5f * k, Rtop = 0.042f * k;
            m.Lathe(Vector3.zero, Vector3.up, new[] { new Vector2(0f, 0f), new Vector2(Rtop * 0.85f, 0f), new Vector2(Rtop, 0.02f * k), new Vector2(Rtop * 1.05f, H), new Vector2(Rtop * 0.98f, H) }, hide, 16, 1f, 0.75f);
            m.Torus(new Vector3(0f, H, 0f), Vector3.up, Rtop * 1.05f, 0.005f * k, gold, 20, 5);
            m.Torus(new Vector3(0f, 0.02f * k, 0f), Vector3.up, Rtop, 0.004f * k, gold, 20, 5);
            // Strap e = -1 is 0.36·k long and e = +1 is 0.42·k. Only the shorter strap gets the
            // two tucked feathers.
            if (!green)
            {
                for (int e = -1; e <= 1; e += 2)                                        // two straps up the back of the quiver
                {
                    Vector3 anchor = new Vector3(e * Rtop * 1.25f, 0.05f * k, -0.005f * k);
                    float len = e < 0 ? 0.36f * k : 0.42f * k;                          // asymmetric: one strap a little shorter than the other
                    m.Lathe(anchor, Vector3.up, new[] { new Vector2(0f, 0f), new Vector2(0.018f * k, 0f), new Vector2(0.020f * k, len), new Vector2(0.019f * k, len) }, GearMat.Leather(new Color(0.42f, 0.27f, 0.15f)), 10);
                    m.Torus(anchor + Vector3.up * len, Vector3.up, 0.020f * k, 0.003f * k, gold, 14, 4);          // ring at the strap's end
                    if (e < 0) for (int j = 0; j < 2; j++)                              // a feather or two tucked under that strap
                        m.Tube(anchor + new Vector3((j-0.5f)*0.012f*k, len, 0f), anchor + new Vector3((j-0.5f)*0.014f*k, len + 0.16f*k, 0f), 0.0035f*k, 0.003f*k, GearMat.Wood(new Color(0.55f, 0.42f, 0.25f)), 6);
                }
            }
            else
            {
                // Nine rune plates, 0.045·k apart from 0.06·k up. They alternate ±0.35 radians
                // about the front (+Z, π/2) and lie on the squashed body, whose Z radius is 0.77
                // of its X radius.
                for (int i = 0; i < 9; i++)                                             // gold runes up the front, alternating left and right
                {
                    float h0 = 0.06f * k + i * 0.045f * k;
                    float a = Mathf.PI * 0.5f + (i % 2 == 0 ? 0.35f : -0.35f);
                    Vector3 n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a) * 0.75f).normalized;
                    Vector3 c = new Vector3(Mathf.Cos(a) * Rtop * 1.02f, h0 * 1f, Mathf.Sin(a) * Rtop * 0.77f);
                    List<Vector2> rune = new List<Vector2> { new Vector2(0f, 0.022f), new Vector2(0.009f, 0.008f), new Vector2(0f, -0.004f), new Vector2(-0.009f, 0.008f) };
                    m.Plate(GearVecExt.Scale(rune, k), c + n * 0.002f * k, Vector3.Cross(Vector3.up, n), Vector3.up, 0.0015f * k, gold, false);
                }
            }
            // The nock loop below reads count, so arrow spacing adapts to 14 or 9 without other
            // changes.
            int count = green ? 14 : 9;
            GearMat wood = GearMat.Wood(new Color(0.62f, 0.48f, 0.3f));
            GearMat fletch = green ? new GearMat(new Color(0.95f, 0.95f, 0.92f), 0f, 0.3f, 0f) : new GearMat(new Color(0.7f, 0.18f, 0.12f), 0f, 0.3f, 0f);
            for (int i = 0; i < count; i++)
            {
                // 2.39996 radians is the golden angle. Combined with radius √((i + 0.5)/count), it
                // spreads the arrows in a sunflower spiral that fills the mouth evenly. For count
                // 9, i = 0 sits at √(0.5/9) ≈ 0.24 of the 0.75·Rtop spread.
                float ang = i * 2.39996f;
                float rr = Mathf.Sqrt((i + 0.5f) / count) * Rtop * 0.75f;
                Vector3 baseq = new Vector3(Mathf.Cos(ang) * rr, H - 0.06f * k, Mathf.Sin(ang) * rr * 0.75f);   // the mouth is an ellipse, so squash the depth
                Vector3 dir = new Vector3(Mathf.Cos(ang) * 0.08f, 1f, Mathf.Sin(ang) * 0.06f).normalized;
                // Lengths vary by up to ±0.03·k around 0.17·k via sin(i·3.1), so the tips form an
                // uneven fan.
                float len = (0.17f + 0.03f * Mathf.Sin(i * 3.1f)) * k;
                Vector3 tip = baseq + dir * len;
                m.Tube(baseq, tip, 0.0028f * k, 0.0028f * k, wood, 5, false);
                // Three vanes 120 degrees apart, starting at the arrow's own spiral angle so
                // neighbouring arrows' vanes point different ways. Each vane starts 0.062·k below
                // the tip along the arrow direction.
                for (int w = 0; w < 3; w++)
                {
                    float a = ang + w * Mathf.PI * 2 / 3f;
                    Vector3 vn = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    List<Vector2> wing = new List<Vector2> { new Vector2(0f, 0f), new Vector2(0.011f, 0.012f), new Vector2(0.011f, 0.05f), new Vector2(0f, 0.058f) };
                    m.Plate(GearVecExt.Scale(wing, k), tip - dir * 0.062f * k, vn, dir, 0.0012f * k, fletch, false);
                }
                m.Tube(tip, tip + dir * 0.006f * k, 0.0032f * k, 0.0026f * k, GearMat.Wood(new Color(0.15f, 0.1f, 0.06f)), 5, true);   // nocks poking over the lip
            }
        }

        /// <summary>
        /// Puts the quiver on the back of the chest and then builds a strap over the shoulder and
        /// across the chest. Both pieces are added to the same bone and slot.
        /// </summary>
        public static void QuiverOn(GearDesign d, GearBody b, string id)
        {
            float k = b.K; Matrix4x4 w = b.Chest();
            float z = -0.13f * k;
            Vector3 back = new Vector3(0.02f * k, -0.32f * k, 0f);
            if (b.HasSurf)
            {
                // Probes backward (Vector3.back) from 0.2·k below the chest anchor. The result is
                // negated because the back lies in -Z.
                float reach = b.Reach(w, new Vector3(back.x, -0.2f * k, 0f), Vector3.back, 0.06f * k, 0.98f, float.MaxValue);
                if (!float.IsNaN(reach)) z = -reach;
            }
            // An extra 0.05·k of clearance behind the measured back.
            back.z = z - 0.05f * k;
            // Yaw 180 turns the quiver's front away from the body, the -8 degree pitch leans its
            // top back, and the -24 degree roll slants it across the back.
            Matrix4x4 m = w * Matrix4x4.Translate(back) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -24f) * Quaternion.Euler(-8f, 180f, 0f));
            GearMesh mesh = new GearMesh(); QuiverMesh(mesh, id, k);
            d.Add("Spine2", "quiver", m * FefGearTune.Get("quiver"), mesh);

            // Strap: from the top rim, over the shoulder, across the chest and down to the quiver's lower end.
            GearMesh str = new GearMesh();
            GearMat strap = GearMat.Leather(new Color(0.28f, 0.17f, 0.1f));
            List<Vector3> pts = new List<Vector3>();
            // Both anchor points are taken in quiver space through m, which excludes the tune
            // matrix, so tuning the quiver does not move the strap ends.
            Vector3 a = m.MultiplyPoint3x4(new Vector3(0f, 0.45f * k, 0f));     // quiver's shoulder hook (the top rim)
            Vector3 qb = m.MultiplyPoint3x4(new Vector3(0f, 0.06f * k, 0f));    // quiver's balance point, down near the hem
            // The strap mesh is added under w·tune, so its points are built in chest-local space.
            // The quiver anchors are converted back by the inverse chest matrix.
            Matrix4x4 wi = w.inverse;
            Vector3 la = wi.MultiplyPoint3x4(a), lb = wi.MultiplyPoint3x4(qb);
            pts.Add(la);                                                        // lead from the hook
            // Nine torso points run from (0.10, 0)·k to (-0.15, -0.36)·k. At i = 0 an extra point
            // is inserted above the shoulder first. The finished list holds 12 points: hook,
            // shoulder, nine torso points, balance point.
            for (int i = 0; i <= 8; i++)
            {
                float f = i / 8f;
                float x = Mathf.Lerp(0.10f, -0.15f, f) * k;     // diagonally across the chest
                float y = Mathf.Lerp(0f, -0.36f, f) * k;        // from the shoulder down towards the hips
                float z2 = 0.11f * k;
                if (b.HasSurf)
                {
                    float reach = b.Reach(w, new Vector3(x, y, 0f), Vector3.forward, 0.03f * k, 0.98f, float.MaxValue);
                    if (!float.IsNaN(reach)) z2 = reach + 0.006f * k;
                }
                // When HasSurf is set, the shoulder point is lifted 0.008·k above the surface
                // found by probing upward.
                if (i == 0)     // lead up over the shoulder
                {
                    float yA = 0.03f * k;                         // above the shoulder line, over the shoulder cap
                    if (b.HasSurf)
                    {
                        float ry = b.Reach(w, new Vector3(x, 0f, 0f), Vector3.up, 0.03f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(ry)) yA = ry + 0.008f * k;
                    }
                    pts.Add(new Vector3(x, yA, 0f));
                }
                pts.Add(new Vector3(x, y, z2));  // out on the torso (surface-aware)
            }
            pts.Add(lb);
            // The trailing 0.35 passed to Path is also used for the wing straps. The strap keeps a
            // constant 0.006·k thickness.
            str.Path(pts, u => 0.006f * k, strap, 5, false, 0.35f);
            d.Add("Spine2", "quiver", w * FefGearTune.Get("quiver"), str);
        }

        // ---------------- Flying wings: feathered, member by member ----------------

        public static readonly Quaternion WingFold = Quaternion.Euler(-10f, 0f, -172f);   // stowed: folded down along the body (right wing shown; left is mirrored)
        public static readonly Quaternion WingOpen = Quaternion.Euler(0f, 10f, -72f);    // spread
        /// <summary>
        /// Guards the one-time registration of the wing feather texture and bump map in WingMat.
        /// </summary>
        static bool s_wingTex;
        /// <summary>
        /// On first call it registers a "wingfeather" albedo generator in GearTex.Custom and a
        /// 512×512 bump map for the same name. Later calls skip that and only return a new material
        /// that references the texture by name.
        /// </summary>
        static GearMat WingMat()
        {
            if (!s_wingTex)
            {
                s_wingTex = true;
                GearTex.Custom["wingfeather"] = () => FefWingModels.Albedo("birdwing", new Color(0.97f, 0.96f, 0.93f), new Color(0.84f, 0.78f, 0.66f));
                // Per-feather relief: each contour line reads as its own overlapping feather's edge.
                FefSurface.AddBump("wingfeather", 512, 512, 4f, FefWingModels.FeatherHeight);
            }
            return new GearMat(Color.white, 0f, 0.3f, 0.03f, "wingfeather");
        }

        /// <summary>
        /// One bird wing at span 0.6·k. open is passed straight to FefWingModels.Bird; WingMesh
        /// passes 1, WingsOn passes 0. For the left side (side &lt; 0), the whole wing is drawn
        /// under an X mirror so the model code only ever builds a right wing.
        /// </summary>
        public static GearMesh WingBody(int side, float k, float open)
        {
            GearMesh m = new GearMesh();
            if (side < 0) m.Push(Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)));
            FefWingModels.Bird(m, 0.6f * k, 0.09f * k, 12, open);
            if (side < 0) m.Pop();
            // Swaps the first material slot for the feather texture material. A wing that produced
            // no materials is left untouched.
            if (m.Mats.Count > 0) m.Mats[0] = WingMat();
            return m;
        }

        /// <summary>
        /// Mirrors a rotation across the YZ plane to match the X flip in WingBody. For a reflection
        /// along X, the quaternion keeps x and w and negates y and z. Positive side keeps q
        /// unchanged.
        /// </summary>
        static Quaternion MirrorQ(Quaternion q, int side)
        {
            return side >= 0 ? q : new Quaternion(q.x, -q.y, -q.z, q.w);
        }

        public static void WingMesh(GearMesh m, int side, float k, Vector3 root)
        {
            // Each wing is set at its root with the spread pose, mirrored for the left side, and
            // copied into the caller's mesh.
            m.Push(Matrix4x4.TRS(root, MirrorQ(WingOpen, side), Vector3.one));
            FefGearModels.Copy(WingBody(side, k, 1f), m);
            m.Pop();
        }

        /// <summary>
        /// Mounts folded wings on the back of the chest, one per side, then adds a brass hinge disc
        /// and two leather straps as a single extra piece.
        /// </summary>
        public static void WingsOn(GearDesign d, GearBody b)
        {
            float k = b.K; Matrix4x4 w = b.Chest();
            float z = -0.12f * k;
            if (b.HasSurf)
            {
                // Probes backward from 0.12·k below the chest anchor. The back surface depth
                // becomes z, and both the wing roots and the hinge are set from it.
                float reach = b.Reach(w, new Vector3(0f, -0.12f * k, 0f), Vector3.back, 0.05f * k, 0.98f, float.MaxValue);
                if (!float.IsNaN(reach)) z = -reach;
            }
            GearMesh hinge = new GearMesh();
            // Unlike the pouch and quiver, the tune matrix is applied before the placement
            // matrices here, so tuning moves the whole wing assembly in chest space.
            Matrix4x4 m = w * FefGearTune.Get("wings");      // mounted on the back: hinges by the shoulder blades
            for (int side = -1; side <= 1; side += 2)
            {
                // Roots sit 0.11·k apart, 0.105·k below the anchor and 0.012·k out from the back,
                // posed in the folded rotation mirrored per side.
                Vector3 root = new Vector3(side * 0.055f * k, -0.105f * k, z + 0.012f * k);
                d.Add("Spine2", "wings", m * Matrix4x4.TRS(root, MirrorQ(WingFold, side), Vector3.one), WingBody(side, k, 0f));
                // Depends on Add appending the piece just created at the end of Pieces, so that
                // WingSide tags the correct wing.
                d.Pieces[d.Pieces.Count - 1].WingSide = side;
            }
            // Hinge disc on the back plus two leather straps running from it, so the pair reads as worn.
            GearMat brass = GearMat.Metal_(GearMat.Bronze, 0.6f);
            hinge.Lathe(new Vector3(0f, -0.1f * k, z - 0.01f * k), Vector3.back, new[] { new Vector2(0f, 0f), new Vector2(0.035f * k, 0f), new Vector2(0.030f * k, 0.015f * k), new Vector2(0f, 0.020f * k) }, brass, 16);
            GearMat hide = GearMat.Leather(new Color(0.25f, 0.16f, 0.1f));
            for (int side = -1; side <= 1; side += 2)
            {
                // Each strap starts at the hinge (3 cm from centre, scaled by k) and gains seven
                // more points, eight in all. The sin(fπ) terms bulge it out and up in the middle
                // so it arcs over the shoulder, while z moves from the back to 0.1·k in front.
                var pts = new List<Vector3> { new Vector3(side * 0.03f * k, -0.1f * k, z - 0.01f * k) };
                for (int i = 0; i <= 6; i++)            // over the shoulder first, then down onto the chest
                {
                    float f = i / 6f;
                    float x = side * Mathf.Lerp(0.06f, 0.10f, Mathf.Sin(f * Mathf.PI)) * k;
                    float y = Mathf.Lerp(-0.04f, -0.20f, f) * k + Mathf.Sin(f * Mathf.PI) * 0.06f * k;
                    float zc = Mathf.Lerp(z, 0.1f * k, f);
                    if (b.HasSurf)
                    {
                        Vector3 p = new Vector3(x, y, 0f);
                        // The first half (f < 0.5) probes upward from the shoulder and only raises
                        // y. The second half probes forward and replaces the depth, so the strap
                        // follows the top of the shoulder first and then the chest.
                        Vector3 outDir = f < 0.5f ? Vector3.up : Vector3.forward;
                        float depth = b.Reach(w, f < 0.5f ? new Vector3(x, 0f, zc) : p, outDir, 0.03f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(depth))
                        {
                            if (f < 0.5f) y = Mathf.Max(y, depth + 0.008f * k);   // not inside the shoulder on the way over
                            else zc = depth + 0.006f * k;                         // nor inside the chest on the way down
                        }
                    }
                    pts.Add(new Vector3(x, y, zc));
                }
                hinge.Path(pts, u => 0.006f * k, hide, 5, false, 0.35f);
            }
            // The hinge mesh is added under m with no root offset, since its points are already in
            // chest-local coordinates.
            d.Add("Spine2", "wings", m, hinge);
        }
    }
}
