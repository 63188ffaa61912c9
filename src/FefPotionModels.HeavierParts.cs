/*
 * Builds hand-placed meshes for a set of heavier potion ingredients by adding tubes, tori,
 * ellipsoids, paths, plates, lathes and gems to the GearMesh it is given. PotionPC2C2 returns
 * false at once for any id not listed in PC2C2Ids. Otherwise it records the id in s_pc2c2Marked
 * and, the first time only, passes that id's PC2C2Loose entry to GearMesh.MarkIntentional. It then
 * switches on the id to one build, using shared helpers such as BandFeather, Tuft, HookClaw,
 * Scale, Braid and EyeBall. Every m.Push is closed by an m.Pop within the same case, and a matched
 * case returns true either directly or by breaking out to the final return.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

public static partial class FefPotionModels
{
    // the heavier PC2C2 builds - feathers, pelts, claws, scales, locks, braids, chitin, an eye and a vial of blood
    static bool PotionPC2C2(GearMesh m, string id)
    {
        // Local material factory for the Couatl feather. It keeps the colour as given and fixes
        // the other three GearMat arguments, so the barb colours and the eye rings differ only in
        // hue.
        GearMat Ir(Color qt) => new GearMat(qt, 0.35f, 0.8f, 0.16f);
        // Ids outside PC2C2Ids leave the mesh untouched and report false. This lets a caller try
        // this builder and fall through to another one.
        if (Array.IndexOf(PC2C2Ids, id) < 0)
        {
            return false;
        }
        // The MarkIntentional call is gated on s_pc2c2Marked.Add reporting the id as new. Repeated
        // builds of the same id therefore forward its PC2C2Loose threads at most once. An id with
        // no PC2C2Loose entry is still recorded, so it is not looked up again.
        if (s_pc2c2Marked.Add(id) && PC2C2Loose.TryGetValue(id, out var threads))
        {
            GearMesh.MarkIntentional(id, threads);
        }
        // Shared dark material. It is used for the wolf's nose and the polar bear's eyes and nose,
        // so changing it restyles all of those parts together.
        var stamp = new GearMat(new Color(RingY, RingY, 0.04f), 0f, 0.85f, 0f);
        switch (id)
        {
            // The shaft follows f(t) for t in 0..1. Along x it runs from -0.17 to 0.19, it rises
            // in a small arch in y, and it sways in z through three quarters of a sine period.
            case "CouatlFeather":
            {
                // six colours blended along a curving shaft, barbs on both sides and an eye at the tip
                var palette = new[] { new Color(0.16f, 0.66f, 0.3f), new Color(0.1f, 0.6f, 0.62f), new Color(0.16f, 0.36f, 0.88f), new Color(0.54f, 0.24f, 0.8f), new Color(0.92f, 0.3f, 0.16f), new Color(0.96f, 0.78f, 0.22f) };
                Func<float, Vector3> f = t => new Vector3(-0.17f + 0.36f * t, 0.008f + 0.004f * Mathf.Sin(t * 3.1416f), 0.025f * Mathf.Sin(t * 6.2832f * 0.75f));
                // The sampled spine is used only for the shaft path. The barbs and the eye below
                // call f directly, so they follow the same curve even if the sample count changes.
                var spine = Curve(f, 48);
                // The shaft tapers from radius 0.0042 at the quill to 0.0012 at the tip. The barb
                // roots below use the same Lerp so they start at the shaft surface.
                m.Path(spine, u => Mathf.Lerp(0.0042f, 0.0012f, u), new GearMat(GearMat.Gold, 0.6f, 0.6f, 0.1f));
                // Barbs are placed at ct = s/40 for s from 2 to 39, which is 0.05 to 0.975. The
                // first two samples are skipped, so the quill end stays bare.
                for (int s = 2; s < 40; s++)
                {
                    float ct = s / 40f;
                    var c = f(ct);
                    // Forward-difference tangent with step RingR. The Min(1f, …) keeps the second
                    // sample on the curve near the tip.
                    var tg = (f(Mathf.Min(1f, ct + RingR)) - c).normalized;
                    // The cross product with up gives a horizontal direction perpendicular to the
                    // shaft. The two barbs of each pair grow along +outN and −outN.
                    var outN = Vector3.Cross(tg, Vector3.up).normalized;
                    // Barb length peaks mid-shaft and is damped toward the tip. For example, at ct
                    // = 0.5 the length is 0.022 + 0.04 × 1 × 0.85 = 0.056.
                    float h = 0.022f + 0.04f * Mathf.Sin(ct * 3.1416f) * (1f - 0.3f * ct);
                    float scale = Mathf.Lerp(0.0042f, 0.0012f, ct) * 0.6f;
                    // The palette is spread evenly along the shaft. hue runs from 0 to 5, and for
                    // ct = 0.5 hue = 2.5, so hi = 2 and the barb colour is halfway between
                    // palette[2] and palette[3].
                    float hue = ct * (palette.Length - 1);
                    // Clamping hi to Length − 2 keeps palette[hi + 1] in range if ct ever reached
                    // 1. At ct = 0.975, hue is 4.875 and hi is 4, blending the last two colours.
                    int hi = Mathf.Min(palette.Length - 2, (int)hue);
                    var ink = Ir(Color.Lerp(palette[hi], palette[hi + 1], hue - hi));
                    foreach (float side in new float[] { 1f, -1f })
                    {
                        // Each barb is a three-point path. It starts at the shaft surface, reaches
                        // out 0.55 of h while leaning forward along the tangent, and ends a full h
                        // out and 0.85 h forward, dipping slightly below the shaft plane.
                        m.Path(new[] { c + outN * side * scale, c + outN * side * h * 0.55f + tg * h * 0.3f + Vector3.up * 0.002f, c + outN * side * h + tg * h * 0.85f - Vector3.up * 0.003f }, u => Mathf.Lerp(0.0021f, 0.0006f, u), ink, 4, true, 0.5f);
                    }
                }
                // The eye sits at t = 0.95, just short of the tip, raised 0.003 above the shaft.
                // It is built from three flattened ellipsoids stacked in y, each smaller than the
                // one below, so the rings show from above.
                var tip = f(0.95f) + Vector3.up * 0.003f;
                m.Ellipsoid(tip, Vector3.right * 0.016f, Vector3.up * 0.002f, Vector3.forward * 0.013f, Ir(new Color(0.96f, 0.8f, 0.24f)), 12);
                m.Ellipsoid(tip + Vector3.up * 0.0012f, Vector3.right * 0.01f, Vector3.up * 0.002f, Vector3.forward * 0.008f, Ir(new Color(WandGripTop, 0.32f, 0.82f)), 10);
                m.Ellipsoid(tip + Vector3.up * 0.0022f, Vector3.right * 0.0045f, Vector3.up * 0.002f, Vector3.forward * 0.0038f, new GearMat(new Color(0.04f, 0.06f, WandGripTop), 0f, 0.6f, 0f), 8);
                return true;
            }
            case "HippogriffFeather":
            {
                // alternating bronze and umber bands with a cream tip
                var bronze = Matte(0.62f, 0.44f, 0.24f, WandGripTop);
                // Two alternating band materials and a cream tip. WandGripTop is passed as each
                // one's last Matte argument.
                var spiral = Matte(0.22f, 0.14f, 0.08f, WandGripTop);
                var cream = Matte(0.92f, 0.9f, 0.84f, WandGripTop);
                var colours = new List<(float, float, GearMat)>();
                // Bands begin at 0.1 of the feather's length. Even-numbered bands are 0.08 wide
                // and odd ones WandPommel wide, and each new band starts where the last one ended.
                float c0 = 0.1f;
                int k = 0;
                while (c0 < 0.86f)
                {
                    // The end of each band is clipped to 0.86. The loop stops once it reaches that
                    // point, and the cream band then covers 0.86 to 1. The first band, for
                    // example, runs from 0.1 to 0.18 in bronze.
                    float c1 = Mathf.Min(0.86f, c0 + (k % 2 == 0 ? 0.08f : WandPommel));
                    colours.Add((c0, c1, k % 2 == 0 ? bronze : spiral));
                    c0 = c1; k++;
                }
                colours.Add((0.86f, 1f, cream));
                // The umber material is passed both as a band colour and as a separate BandFeather
                // argument, so both uses change together if it is edited.
                BandFeather(m, 0.34f, 0.042f, colours.ToArray(), spiral, Matte(0.88f, 0.8f, 0.62f, 0.3f), 22);
                return true;
            }
            case "PegasusFeather":
            {
                // a grey band at the base, white above
                var shaft = Matte(0.96f, 0.96f, 0.95f, 0.1f);
                var fold = Matte(0.8f, 0.82f, 0.86f, 0.1f);
                // The pushed transform stretches only the third axis, by 1.25, and only for the
                // BandFeather call. The Pop closes it before the down tuft is added.
                m.Push(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1.25f));
                // Two bands only: grey from 0.1 to 0.24, then white out to the full length.
                BandFeather(m, FoldW, 0.05f, new[] { (0.1f, 0.24f, fold), (0.24f, 1f, shaft) }, fold, Matte(0.9f, 0.88f, 0.84f, 0.3f), 18);
                m.Pop();
                // white down at the quill end
                var powder = Matte(0.98f, 0.98f, 0.98f, 0.05f);
                // The down tuft is anchored at x = −0.15 and points along −x, toward the quill end
                // of the feather.
                Tuft(m, new Vector3(-0.15f, StrapThickF78, 0f), Vector3.left, RingY, 0.0028f, powder, 12, RingR, 5, 0.1f);
                return true;
            }
            case "DevaPinion":
            {
                // cream feather with a gold edge
                var cold = new GearMat(new Color(0.98f, 0.97f, 0.9f), 0.1f, 0.5f, 0.45f);
                // The only transform here is an 18° turn about the up axis. It is applied to the
                // whole BandFeather and closed by the Pop below.
                m.Push(new Vector3(0f, 0f, 0f), Quaternion.Euler(0f, 18f, 0f), Vector3.one);
                // A single band covers 0.1 to 1 of the length, so the cream colour is uniform. The
                // gold material goes into a separate BandFeather argument.
                BandFeather(m, 0.24f, 0.046f, new[] { (0.1f, 1f, cold) }, new GearMat(new Color(0.94f, 0.86f, 0.6f), 0.2f, 0.5f, 0.3f), new GearMat(GearMat.Gold, 0.7f, 0.65f, 0.25f), 16);
                m.Pop();
                return true;
            }
            case "WinterWolfPelt":
            {
                // A rolled pelt: a 0.044-radius tube from x = −0.1 to 0.1, with a wolf head beyond
                // the +x end and a tail trailing past the −x end.
                var hair = GearMat.Fur(new Color(0.9f, 0.94f, 0.98f));
                var guard = Matte(0.82f, 0.76f, 0.66f, 0.3f);
                var rime = GearMat.Fur(new Color(0.66f, 0.76f, 0.9f));
                m.Tube(new Vector3(-0.1f, WandPommel, 0f), new Vector3(0.1f, WandPommel, 0f), 0.044f, 0.044f, hair, 16, true);
                foreach (float ex in new float[] { -0.1f, 0.1f })
                {
                    for (int ring = 1; ring <= 3; ring++)
                    {
                        // At each end face of the roll sit three concentric rings of radius 0.011,
                        // 0.022 and 0.033. They are placed at 0.995 of the end position so they
                        // stay just inside the tube cap. Only the outermost ring uses the hair
                        // material.
                        m.Torus(new Vector3(ex * 0.995f, WandPommel, 0f), Vector3.right, 0.011f * ring, 0.0022f, ring == 3 ? hair : guard, 18, 4);
                    }
                }
                foreach (float tx in new float[] { -0.055f, 0.055f })
                {
                    // Two tie bands at x = ±0.055. Their radius of 0.0445 is just over the roll's
                    // 0.044, so they wrap its surface.
                    m.Torus(new Vector3(tx, WandPommel, 0f), Vector3.right, 0.0445f, 0.0032f, Matte(0.36f, 0.26f, 0.16f, 0.2f), 20, 5);
                }
                // Head anchor. The muzzle, nose, eyes and ears below are all offsets from this
                // point, so moving it moves the whole head.
                var head = new Vector3(0.125f, 0.05f, StrapThickF78);
                m.Ellipsoid(head, new Vector3(RingY, 0f, 0f), Vector3.up * 0.022f, Vector3.forward * 0.026f, hair, 12);
                m.Ellipsoid(head + new Vector3(RingY, -0.006f, 0f), new Vector3(0.026f, 0f, 0f), Vector3.up * StrapThickF78, Vector3.forward * 0.013f, hair, 10);
                m.Ball(head + new Vector3(0.056f, -0.004f, 0f), 0.005f, stamp, 6);
                foreach (float ez in new float[] { -0.013f, 0.013f })
                {
                    // Eyes use ez scaled by WandHeadScale while the ears use ez × 1.4, so their
                    // lateral spreads can be tuned separately.
                    m.Ball(head + new Vector3(0.014f, 0.008f, ez * WandHeadScale), 0.0035f, new GearMat(new Color(0.5f, 0.8f, 1f), 0.2f, 0.9f, 0.5f), 6);
                    m.Tube(head + new Vector3(-0.004f, 0.016f, ez), head + new Vector3(-0.012f, 0.038f, ez * 1.4f), 0.008f, 0.001f, hair, 6, true);
                }
                // The tail radius falls with u², so it keeps most of its 0.018 thickness for the
                // first part before narrowing toward 0.006.
                m.Path(new[] { new Vector3(-0.1f, 0.035f, -0.01f), new Vector3(-0.14f, RingR, -0.03f), new Vector3(-0.18f, StrapThickF78, -0.035f), new Vector3(-0.21f, 0.01f, -0.02f) }, u => Mathf.Lerp(0.018f, 0.006f, u * u), hair, 10);
                // The rime tip starts before the tail's last point and passes through it, (−0.21,
                // 0.01, −0.02). This overlap keeps the two paths joined.
                m.Path(new[] { new Vector3(-0.19f, 0.011f, -0.03f), new Vector3(-0.21f, 0.01f, -0.02f), new Vector3(-0.225f, 0.01f, -0.012f) }, u => Mathf.Lerp(0.009f, 0.002f, u), rime, 8);
                var icicle = GearMat.Gem(new Color(0.75f, 0.92f, 1f), 0.5f);
                for (int n = 0; n < 7; n++)
                {
                    // Seven icicles are evenly spaced in x, from −0.08 to 0.076 in steps of 0.026.
                    float x = -0.08f + n * 0.026f;
                    float ph = 0.6f + 0.9f * Hs(n + 40);
                    // Each icicle's base lies on a circle of radius 0.041 around the roll's axis,
                    // just inside the 0.044 surface. Its direction (0, sin ph, cos ph) is the same
                    // radial direction, so the gem points straight out of the roll.
                    m.Gem(new Vector3(x, WandPommel + Mathf.Sin(ph) * 0.041f, Mathf.Cos(ph) * 0.041f), new Vector3(0f, Mathf.Sin(ph), Mathf.Cos(ph)), 0.006f, icicle, 6, 0.5f, 1.4f, 0.55f, 1f);
                }
                return true;
            }
            case "WorgHide":
            {
                var bone = GearMat.Wood(new Color(0.44f, 0.32f, 0.2f));
                var hide = GearMat.Fur(new Color(WandGripTop, 0.11f, 0.1f));
                var sinew = Matte(0.6f, 0.48f, 0.3f, 0.2f);
                // hw and hh are the half-width and half-depth of the rectangular stretching frame,
                // and dp is its base height.
                float hw = 0.15f, hh = WandGripTop, dp = 0.008f;
                foreach (float bz in new float[] { -1f, 1f })
                {
                    // The bars along x sit at z = ±hh and the bars along z sit at x = ±hw. Each
                    // bar overhangs the frame by RingR. The z bars are raised 0.011 so the two
                    // sets cross instead of intersecting.
                    m.Tube(new Vector3(-hw - RingR, dp, bz * hh), new Vector3(hw + RingR, dp, bz * hh), 0.0065f, 0.006f, bone, 7, true);
                    m.Tube(new Vector3(bz * hw, dp + 0.011f, -hh - RingR), new Vector3(bz * hw, dp + 0.011f, hh + RingR), 0.0065f, 0.006f, bone, 7, true);
                }
                foreach (float bz in new float[] { -1f, 1f })
                {
                    foreach (float cz in new float[] { -1f, 1f })
                    {
                        // One lashing ring at each of the four frame corners. Its axis lies on the
                        // horizontal diagonal so it wraps both crossing bars.
                        m.Torus(new Vector3(bz * hw, dp + 0.005f, cz * hh), new Vector3(1f, 0f, 1f).normalized, 0.009f, 0.0018f, sinew, 10, 4);
                    }
                }
                // The hide outline has 40 vertices: an ellipse of half-axes 0.105 and 0.08 scaled
                // per vertex by rr.
                var vert = new List<Vector2>();
                for (int v = 0; v < 40; v++)
                {
                    float ang = v / 40f * 6.2832f;
                    // rr adds a Gaussian bump of 0.18, 18° wide, toward each diagonal, which pulls
                    // out four corners, plus a ninefold ripple of amplitude RingY. For example, at
                    // 45° the other three bumps are at least 90° away, which gives exp(−25), so rr
                    // ≈ 1.18 plus the ripple.
                    float rr = 1f + 0.18f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 45f) / 18f, 2f)) + 0.18f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 135f) / 18f, 2f)) + 0.18f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 225f) / 18f, 2f)) + 0.18f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 315f) / 18f, 2f)) + RingY * Mathf.Sin(ang * 9f);
                    vert.Add(new Vector2(Mathf.Cos(ang) * 0.105f * rr, Mathf.Sin(ang) * 0.08f * rr));
                }
                // The hide plate sits 0.006 above the frame base and spans the x/z plane.
                m.Plate(vert, new Vector3(0f, dp + 0.006f, 0f), Vector3.right, Vector3.forward, 0.006f, hide, spikeTips: 6f);
                // Lacing runs from every third vertex (0, 3, … 39), which makes 14 laces.
                for (int v = 0; v < 40; v += 3)
                {
                    var p = vert[v];
                    var a = new Vector3(p.x, dp + 0.008f, p.y);
                    // q projects the vertex outward, with x scaled by WandHeadScale and z by 1.6,
                    // then clamps it to the frame rectangle.
                    var q = new Vector3(Mathf.Clamp(p.x * WandHeadScale, -hw, hw), dp + 0.008f, Mathf.Clamp(p.y * 1.6f, -hh, hh));
                    // If the clamped point is still strictly inside the frame, it is snapped to
                    // the nearer side. That side is chosen by comparing |x|/hw with |z|/hh, so
                    // every lace ends on a bar.
                    if (Mathf.Abs(q.x) < hw - 0.001f && Mathf.Abs(q.z) < hh - 0.001f)
                    {
                        q = Mathf.Abs(p.x) / hw > Mathf.Abs(p.y) / hh ? new Vector3(Mathf.Sign(p.x) * hw, q.y, q.z) : new Vector3(q.x, q.y, Mathf.Sign(p.y) * hh);
                    }
                    // A point on an x = ±hw side belongs to a bar running along z, which is the
                    // raised set. Its loop is therefore lifted 0.011 and turned to face along z.
                    bool axial = Mathf.Abs(Mathf.Abs(q.x) - hw) < 0.0005f;
                    var bite = axial ? new Vector3(q.x, dp + 0.011f, q.z) : new Vector3(q.x, dp, q.z);
                    m.Torus(bite, axial ? Vector3.forward : Vector3.right, 0.0068f, 0.0012f, sinew, 10, 4);
                    // The lace is cut at the loop's 0.0068 radius, on the side facing the vertex,
                    // so it meets the ring instead of its centre.
                    m.Tube(a, bite + (a - bite).normalized * 0.0068f, 0.0012f, 0.0012f, sinew, 4, false);
                }
                var grow = Matte(0.05f, 0.05f, 0.05f, 0.2f);
                // Fourteen short bristles at x = −0.09 + 0.013 r, from −0.09 to 0.079. Each leans
                // back 0.006 in x.
                for (int r = 0; r < 14; r++)
                {
                    float gz = -0.09f + r * 0.013f;
                    m.Tube(new Vector3(gz, dp + 0.009f, 0f), new Vector3(gz - 0.006f, dp + 0.024f + 0.006f * Hs(r), (Hs(r + 9) - 0.5f) * 0.008f), 0.003f, 0.0004f, grow, 4, true);
                }
                return true;
            }
            case "BlinkDogFur":
            {
                var coat = Matte(0.72f, 0.54f, 0.26f, 0.08f);
                var undercoat = Matte(0.4f, 0.28f, 0.14f, 0.2f);
                var fringe = new GearMat(new Color(0.45f, 0.65f, 1f, 0.38f), 0f, 0.4f, 0.6f);
                var haw = new Vector3(-0.035f, 0.008f, -0.01f);
                // The solid tuft and a translucent copy share the same base point and direction.
                // The copy differs only in material and strand count.
                m.Ellipsoid(haw, Vector3.right * 0.01f, Vector3.up * 0.008f, Vector3.forward * 0.01f, undercoat, 8);
                Tuft(m, haw, new Vector3(1f, 0.15f, 0.1f), 0.075f, 0.004f, coat, 18, RingY, 11, 0.08f);
                // The copy is shifted 0.022 in z and turned −16°. Because the offset is inside the
                // Push, it applies to both the copy's base ellipsoid and its tuft.
                m.Push(new Vector3(0.008f, 0f, 0.022f), Quaternion.Euler(0f, -16f, 0f), Vector3.one);
                m.Ellipsoid(haw, Vector3.right * 0.01f, Vector3.up * 0.008f, Vector3.forward * 0.01f, fringe, 8);
                // fringe has alpha 0.38, so this second tuft is a see-through double of the first.
                Tuft(m, haw, new Vector3(1f, 0.15f, 0.1f), 0.075f, 0.004f, fringe, 12, RingY, 11, 0.08f);
                m.Pop();
                return true;
            }
            case "PolarBearFur":
            {
                var guard = GearMat.Fur(new Color(0.95f, 0.95f, 0.92f));
                var under = GearMat.Fur(new Color(0.82f, 0.83f, 0.82f));
                // Two stacked ellipsoids form the layered coat: a flatter underfur and a
                // guard-hair layer slightly smaller in x and z.
                m.Ellipsoid(new Vector3(0f, 0.016f, 0f), Vector3.right * 0.15f, Vector3.up * 0.016f, Vector3.forward * 0.11f, under, 18);
                m.Ellipsoid(new Vector3(-0.012f, 0.04f, 0.004f), Vector3.right * 0.135f, Vector3.up * 0.018f, Vector3.forward * 0.098f, guard, 18);
                // 22 tufts are spaced evenly around an ellipse of half-axes 0.14 and 0.1, near the
                // coat's rim. Each points outward and slightly down (−0.2 in y).
                for (int t = 0; t < 22; t++)
                {
                    float aa = t / 22f * 6.2832f;
                    // t × 5 gives each of the 22 tufts a different value for that Tuft argument.
                    Tuft(m, new Vector3(Mathf.Cos(aa) * 0.14f, 0.022f, Mathf.Sin(aa) * 0.1f), new Vector3(Mathf.Cos(aa), -0.2f, Mathf.Sin(aa)), RingY, 0.0045f, guard, 3, 0.014f, t * 5, 0.3f);
                }
                // Head anchor. The muzzle is 0.05 further along x, and the nose is 0.083 along x,
                // at its end.
                var fs = new Vector3(0.05f, 0.068f, 0f);
                m.Ellipsoid(fs, Vector3.right * WandPommel, Vector3.up * 0.026f, Vector3.forward * 0.036f, guard, 14);
                m.Ellipsoid(fs + new Vector3(0.05f, -0.008f, 0f), Vector3.right * 0.035f, Vector3.up * 0.016f, Vector3.forward * 0.019f, guard, 12);
                m.Ellipsoid(fs + new Vector3(0.083f, -0.004f, 0f), Vector3.right * 0.007f, Vector3.up * 0.006f, Vector3.forward * 0.01f, stamp, 8);
                foreach (float side in new float[] { -1f, 1f })
                {
                    m.Ball(fs + new Vector3(0.024f, 0.014f, side * 0.017f), 0.0042f, stamp, 6);
                    m.Ellipsoid(fs + new Vector3(-0.015f, 0.019f, side * 0.022f), Vector3.right * 0.006f, Vector3.up * 0.009f, Vector3.forward * 0.009f, guard, 8);
                }
                var pad = Matte(WandGripTop, WandGripTop, WandGripTop, 0.5f);
                foreach (float side in new float[] { -0.07f, 0.07f })
                {
                    // Paw centres sit at z = ±0.07 × 0.93 = ±0.0651.
                    var stance = new Vector3(-0.12f, 0.04f, side * 0.93f);
                    m.Ellipsoid(stance, Vector3.right * 0.022f, Vector3.up * StrapThickF78, Vector3.forward * RingR, guard, 10);
                    for (int c = -1; c <= 1; c++)
                    {
                        // Three claws per paw, 0.009 apart in x. Each is pushed 0.016 outward in z
                        // on its own side and aimed outward along the sign of side. The pad
                        // material is used as the claw material.
                        HookClaw(m, stance + new Vector3(-0.004f, 0f, side > 0f ? 0.016f : -0.016f) + Vector3.right * c * 0.009f, new Vector3(0f, -0.3f, Mathf.Sign(side)), Vector3.down, 0.022f, 0.0026f, pad);
                    }
                }
                return true;
            }
            case "YetiFur":
            {
                var white = Matte(0.94f, 0.96f, 0.98f, 0.08f);
                var grey = Matte(0.76f, 0.8f, 0.86f, 0.08f);
                var frostbite = GearMat.Gem(new Color(0.78f, 0.94f, 1f), 0.55f);
                var neck = new Vector3(-0.06f, 0.016f, 0f);
                // Every part here is offset from neck. The tufts sprout both ways from it: long
                // white and grey locks along +x and a short white fringe along −x.
                m.Ellipsoid(neck, Vector3.right * 0.016f, Vector3.up * 0.014f, Vector3.forward * 0.014f, white, 10);
                Tuft(m, neck, Vector3.right, WandGripTop, 0.0055f, white, 22, 0.05f, 23, 0.1f);
                Tuft(m, neck, Vector3.right, 0.1f, 0.005f, grey, 8, 0.04f, 61, WandGripTop);
                Tuft(m, neck, Vector3.left, 0.025f, 0.005f, white, 8, RingR, 77, 0.2f);
                for (int r = 0; r < 3; r++)
                {
                    // Three leather wraps sit 0.006, 0.0105 and 0.015 along +x from the neck
                    // centre. Their 0.0155 radius is just over the 0.014 neck ellipsoid.
                    m.Torus(neck + Vector3.right * (0.006f + r * 0.0045f), Vector3.right, 0.0155f, 0.0022f, Matte(0.4f, 0.26f, 0.14f, 0.25f), 16, 4);
                }
                for (int n = 0; n < 6; n++)
                {
                    // Six frost gems start StrapThickF78 along x from the neck and step 0.004
                    // apart. Each points straight up.
                    m.Gem(neck + new Vector3(StrapThickF78 + n * 0.004f, 0.01f + 0.003f * Hs(n + 3), (Hs(n + 8) - 0.5f) * 0.016f), Vector3.up, 0.0045f, frostbite, 6, 0.5f, 1.2f, 0.55f, 1f);
                }
                return true;
            }
            case "AbominablePelt":
            {
                var w = GearMat.Fur(new Color(0.7f, 0.78f, 0.88f));
                var seam = Matte(0.52f, 0.5f, 0.48f, 0.3f);
                // A rolled end lies along z at x = −0.17. It has radius 0.04 and runs from z =
                // −0.13 to 0.13, and the flat pelt spreads from it toward +x.
                m.Tube(new Vector3(-0.17f, 0.04f, -0.13f), new Vector3(-0.17f, 0.04f, 0.13f), 0.04f, 0.04f, w, 16, true);
                foreach (float dz in new float[] { -0.13f, 0.13f })
                {
                    for (int ring = 1; ring <= 3; ring++)
                    {
                        // Three seam rings per end face. As on the wolf pelt, they are set at
                        // 0.995 of the end position to stay inside the cap.
                        m.Torus(new Vector3(-0.17f, 0.04f, dz * 0.995f), Vector3.forward, 0.01f * ring, 0.002f, seam, 16, 4);
                    }
                }
                var rough = new List<Vector2>();
                // The lower edge takes 21 points, with x from −0.17 to 0.15 and z just beyond
                // −0.13 with a sine wobble. For t > 0.9 (i = 19 and 20) it flares out a further
                // 0.05 to form a paw flap. The last point also gets an extra RingY in x.
                for (int i = 0; i <= 20; i++)
                {
                    float t = i / 20f;
                    rough.Add(new Vector2(-0.17f + 0.32f * t + (i == 20 ? RingY : 0f), -0.13f - RingR * Mathf.Sin(t * 9f) - (t > 0.9f ? 0.05f : 0f)));
                }
                // The upper edge runs back from x = 0.15 to −0.17, with z just beyond +0.13. This
                // gives one continuous loop of 42 points, and its flap is on the first two points.
                for (int i = 0; i <= 20; i++)
                {
                    float t = 1f - i / 20f;
                    rough.Add(new Vector2(-0.17f + 0.32f * t + (i == 0 ? RingY : 0f), 0.13f + RingR * Mathf.Sin(t * 7f) + (t > 0.9f ? 0.05f : 0f)));
                }
                m.Plate(rough, new Vector3(0f, 0.008f, 0f), Vector3.right, Vector3.forward, 0.01f, w, spikeTips: 5f);
                var snowy = Matte(0.86f, 0.9f, 0.95f, WandGripTop);
                var shadow = Matte(0.7f, 0.76f, 0.84f, WandGripTop);
                // Edge tufts sit on every odd outline point, pulled in to 0.88 of its position.
                // side takes the sign of the outline's second coordinate, so each tuft points
                // outward in z toward its own edge.
                for (int i = 1; i < rough.Count; i += 2)
                {
                    var p = rough[i];
                    float side = Mathf.Sign(p.y);
                    Tuft(m, new Vector3(p.x * 0.88f, 0.009f, p.y * 0.88f), new Vector3(0f, -0.12f, side), 0.042f, 0.0045f, i % 3 == 0 ? shadow : snowy, 3, StrapThickF78, i * 5, 0.2f);
                }
                for (int i = 0; i < 12; i++)
                {
                    float x = -0.12f + 0.25f * Hs(i + 60), z = (Hs(i + 70) - 0.5f) * 0.2f;
                    Tuft(m, new Vector3(x, 0.0115f, z), new Vector3(1f, WandGripTop, (Hs(i + 80) - 0.5f) * 0.6f), WandPommel, 0.0042f, i % 3 == 0 ? shadow : snowy, 4, 0.016f, i * 3 + 1, 0.4f);
                }
                for (int i = 0; i < 9; i++)
                {
                    // Nine tufts along the top of the roll, at z = −0.12 + i × RingY, with
                    // alternating materials.
                    float z = -0.12f + i * RingY;
                    Tuft(m, new Vector3(-0.17f, 0.066f, z), new Vector3(0.5f, 1f, 0f), 0.026f, 0.0045f, i % 2 == 0 ? snowy : shadow, 3, 0.014f, i * 11 + 2, 0.5f);
                }
                var ice = GearMat.Gem(new Color(0.62f, 0.84f, 0.98f), 0.4f);
                var flake = new GearMat(new Color(0.82f, 0.92f, 1f), 0.1f, 0.85f, 0.15f);
                for (int i = 0; i < 9; i++)
                {
                    float x = -0.1f + 0.24f * Hs(i + 100), z = (Hs(i + 130) - 0.5f) * 0.22f;
                    // Ice flakes are flat ellipsoids whose first and third axes are skewed so each
                    // lies at a slant in the x/z plane.
                    m.Ellipsoid(new Vector3(x, 0.011f, z), new Vector3(0.024f, 0f, 0.008f), Vector3.up * 0.004f, new Vector3(-0.006f, 0f, 0.018f), flake, 7, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                }
                for (int i = 0; i < 10; i++)
                {
                    float a = 0.4f + 2.3f * Hs(i + 150);
                    // Ten gems sit on the roll's surface. Their positions lie on a circle of
                    // radius 0.037 around the roll axis at (−0.17, 0.04), just inside the 0.04
                    // radius. They are spaced 0.022 apart in z and point radially out.
                    m.Gem(new Vector3(-0.17f + Mathf.Cos(a) * 0.037f, 0.04f + Mathf.Sin(a) * 0.037f, -0.1f + 0.022f * i), new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f), 0.007f, ice, 6, 0.4f, 1.6f, 0.55f, 1f);
                }
                foreach (float dz in new float[] { -0.16f, 0.16f })
                {
                    // Claws are placed at x = 0.17 and z = ±0.16, near the flared corners of the
                    // outline. Three per side are spaced 0.01 apart in z and angled 0.3 outward.
                    var paw = new Vector3(0.17f, 0.014f, dz);
                    for (int c = -1; c <= 1; c++)
                    {
                        HookClaw(m, paw + Vector3.right * 0.004f + Vector3.forward * c * 0.01f, new Vector3(1f, 0f, Mathf.Sign(dz) * 0.3f), Vector3.down, RingY, 0.0035f, Matte(0.2f, 0.2f, 0.22f, 0.4f), null);
                    }
                }
                return true;
            }
            case "CloakerHide":
            {
                var membrane = new GearMat(new Color(0.07f, 0.07f, 0.09f), 0f, 0.55f, 0f);
                var chord = new GearMat(new Color(0.2f, 0.2f, 0.3f, 0.4f), 0f, 0.6f, 0.15f);
                var spine = Matte(0.36f, 0.34f, 0.4f, 0.4f);
                // span is the half-width of each wing's root along its first coordinate, and flare
                // is its peak reach along the second.
                float span = 0.06f, flare = 0.17f;
                foreach (float side in new float[] { 1f, -1f })
                {
                    var prof = new List<Vector2>();
                    var edge = new List<Vector2>();
                    // Each wing profile takes 17 points, with t from 0 to 1. The first coordinate
                    // sweeps from span to −span with a 0.04 bulge. The second rises to flare at
                    // mid-span, and the 30-rate sine term scallops it.
                    for (int l = 0; l <= 16; l++)
                    {
                        float t = l / 16f;
                        float pz = Mathf.Lerp(span, -span, t) + 0.04f * Mathf.Sin(t * 3.1416f);
                        float py = flare * Mathf.Sin(t * 3.1416f) * (1f + 0.04f * Mathf.Sin(t * 30f));
                        prof.Add(new Vector2(pz, py));
                        // The edge outline is the profile enlarged 4% and 7%. It is built in the
                        // same loop so the two stay matched point for point.
                        edge.Add(new Vector2(pz * 1.04f, py * 1.07f));
                    }
                    // Two closing points bring the outline back along the root, from −span to span
                    // at 0, so the plate shape is closed.
                    prof.Add(new Vector2(-span, 0f));
                    prof.Add(new Vector2(span, 0f));
                    edge.Add(new Vector2(-0.065f, 0f));
                    edge.Add(new Vector2(0.065f, 0f));
                    // The second wing is a mirror of the first: its second coordinates are
                    // negated, and its lean below has the opposite sign.
                    if (side < 0f)
                    {
                        for (int l = 0; l < prof.Count; l++)
                        {
                            prof[l] = new Vector2(prof[l].x, -prof[l].y);
                        }
                        for (int l = 0; l < edge.Count; l++)
                        {
                            edge[l] = new Vector2(edge[l].x, -edge[l].y);
                        }
                    }
                    // The lean tilts each wing 10° about x, in opposite directions for the two
                    // sides. It turns the plate's second axis and the spine tips alike, so they
                    // stay aligned.
                    var lean = Quaternion.AngleAxis(side * -10f, Vector3.right);
                    // The chord plate sits 0.002 below the membrane and is slightly larger, so it
                    // shows as a rim around the dark membrane.
                    m.Plate(edge, new Vector3(0f, 0.006f, 0f), Vector3.right, lean * Vector3.forward, 0.0025f, chord, false, 1f);
                    m.Plate(prof, new Vector3(0f, 0.008f, 0f), Vector3.right, lean * Vector3.forward, 0.004f, membrane, spikeTips: 4f);
                    for (int s = 0; s < 4; s++)
                    {
                        // The four spines fan out at angles (s + 0.7)/4.5 × π, from about 0.16π to
                        // 0.82π. Their tips lie on an ellipse with half-axes 0.05 in x and 0.15 in
                        // z.
                        float frac = (s + 0.7f) / 4.5f * 3.1416f;
                        var at = new Vector3(0.05f * Mathf.Cos(frac) + RingR, 0f, side * 0.15f * Mathf.Sin(frac));
                        at = lean * at;
                        m.Tube(new Vector3(0.005f, 0.011f, 0f), at + Vector3.up * 0.011f, 0.002f, 0.0008f, spine, 4, true);
                    }
                }
                m.Ellipsoid(new Vector3(RingR, StrapThickF78, 0f), Vector3.right * 0.06f, Vector3.up * 0.01f, Vector3.forward * RingY, membrane, 12);
                var ember = GearMat.Shine(new Color(0.9f, 0.15f, 0.1f), 1f);
                // Four ember beads in two pairs. The second pair is StrapThickF78 further back in
                // x and spread 0.006 wider in z.
                for (int e = 0; e < 2; e++)
                {
                    foreach (float ez in new float[] { -1f, 1f })
                    {
                        m.Ball(new Vector3(0.065f - e * StrapThickF78, RingR, ez * (StrapThickF78 + e * 0.006f)), 0.0035f, ember, 6);
                    }
                }
                // The tail runs from x = −0.05 back to −0.25, wavering in z, and tapers from 0.007
                // to 0.0012.
                m.Path(Curve(t => new Vector3(-0.05f - 0.2f * t, StrapThickF78, RingY * Mathf.Sin(t * 7f)), 16), u => Mathf.Lerp(0.007f, 0.0012f, u), membrane);
                return true;
            }
            case "HezrouHide":
            {
                var warty = Matte(0.36f, 0.42f, 0.18f, 0.25f);
                var pale = Matte(0.52f, 0.5f, 0.22f, 0.3f);
                var mottle = Matte(0.2f, 0.24f, 0.1f, 0.2f);
                var wrong = Matte(0.72f, 0.6f, 0.46f, 0.35f);
                var pinkBelow = new List<Vector2>();
                // The hide outline has 36 vertices on a squarish curve. rr = (|cos|⁴ +
                // |sin|⁴)^(−1/4), with two ripple terms on top. For example, at 45° the sum is
                // 0.25 + 0.25 = 0.5, and 0.5^(−0.25) ≈ 1.19, so the diagonals reach further than
                // the axes.
                for (int v = 0; v < 36; v++)
                {
                    float ang = v / 36f * 6.2832f;
                    float rr = 1f / Mathf.Pow(Mathf.Pow(Mathf.Abs(Mathf.Cos(ang)), 4f) + Mathf.Pow(Mathf.Abs(Mathf.Sin(ang)), 4f), 0.25f) * (1f + 0.06f * Mathf.Sin(ang * 7f + 1f) + 0.04f * Mathf.Sin(ang * 13f));
                    // Angles between 0.45 and 1.1 radians are pulled in to 0.72 of their length,
                    // which cuts a notch into that part of the outline.
                    if (ang > 0.45f && ang < 1.1f) rr *= 0.72f;
                    pinkBelow.Add(new Vector2(Mathf.Cos(ang) * WandGripTop * rr, Mathf.Sin(ang) * 0.09f * rr));
                }
                m.Plate(pinkBelow, new Vector3(0f, 0.009f, 0f), Vector3.right, Vector3.forward, 0.014f, warty, spikeTips: 5f);
                // The triangle plate has both coordinates positive and sits above the main plate,
                // in the same quadrant as the notch.
                m.Plate(new[] { new Vector2(0.04f, 0.028f), new Vector2(0.084f, 0.048f), new Vector2(0.044f, 0.072f) }, new Vector3(0f, 0.018f, 0f), Vector3.right, Vector3.forward, 0.005f, wrong);
                for (int w = 0; w < 34; w++)
                {
                    float pz = (Hs(w + 200) - 0.5f) * 0.2f, px = (Hs(w + 260) - 0.5f) * 0.15f;
                    // Warts whose first coordinate exceeds 0.04 and whose second exceeds RingY are
                    // skipped. This leaves that corner, where the triangle patch lies, clear. The
                    // names pz and px are used as the x and z of the position below.
                    if (pz > 0.04f && px > RingY) continue;
                    float rr = 0.004f + 0.007f * Hs(w + 300);
                    // Every fourth wart takes the dark mottle, and the rest the pale colour.
                    m.Ellipsoid(new Vector3(pz, 0.016f, px), Vector3.right * rr, Vector3.up * rr * 0.75f, Vector3.forward * rr, w % 4 == 0 ? mottle : pale, 7, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                }
                return true;
            }
            case "WerewolfClaw":
            {
                var claw = Matte(0.18f, 0.16f, 0.15f, 0.55f);
                var blood = new GearMat(new Color(0.45f, 0.04f, RingY), 0f, 0.7f, 0f);
                var nail = Matte(0.36f, 0.3f, 0.24f, 0.08f);
                var grip = new Vector3(-0.035f, 0.016f, 0f);
                // This claw receives an extra blood material, unlike most others in this file. The
                // tuft behind the grip points along −x, away from the claw.
                HookClaw(m, grip, Vector3.right, Vector3.down, 0.1f, 0.011f, claw, blood);
                m.Ellipsoid(grip, Vector3.right * 0.016f, Vector3.up * 0.014f, Vector3.forward * 0.015f, Matte(0.42f, 0.3f, 0.26f, 0.3f), 10, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                Tuft(m, grip + Vector3.left * 0.006f, Vector3.left, 0.04f, 0.0035f, nail, 16, 0.025f, 31, 0.25f);
                return true;
            }
            case "GryphonTalon":
            {
                var gold = Matte(0.86f, 0.66f, 0.2f, 0.35f);
                var raptor = Matte(0.08f, 0.07f, 0.07f, 0.65f);
                var nail = Matte(0.62f, 0.46f, 0.24f, 0.1f);
                var heel = new Vector3(-0.07f, 0.014f, 0f);
                var crown = new Vector3(0f, 0.016f, 0f);
                // The tube from heel to crown carries the claw at its front end. The crown ball
                // caps the joint, and a tuft at the heel points backward.
                m.Tube(heel, crown, StrapThickF78, 0.0105f, gold, 10, true);
                for (int q = 0; q < 6; q++)
                {
                    // Six scale rings sit at the midpoints of six equal steps along the tube, at
                    // (q + 0.5)/6, so the first is 1/12 of the way along. Each ring's radius is
                    // 0.0002 smaller than the last, matching the tube's taper.
                    m.Torus(Vector3.Lerp(heel, crown, (q + 0.5f) / 6f), Vector3.right, 0.0118f - q * 0.0002f, 0.0018f, Matte(0.72f, 0.52f, 0.14f, 0.35f), 12, 4);
                }
                m.Ball(crown, 0.0112f, gold, 10);
                HookClaw(m, crown + Vector3.right * 0.006f, new Vector3(1f, 0.15f, 0f), Vector3.down, 0.075f, 0.0085f, raptor, null);
                Tuft(m, heel, Vector3.left, 0.035f, 0.004f, nail, 12, 0.025f, 47, 0.2f);
                return true;
            }
            case "QuasitClaw":
            {
                var toad = Matte(0.32f, 0.42f, 0.24f, 0.45f);
                var venom = new GearMat(new Color(0.45f, 0.9f, 0.45f, 0.35f), 0f, 0.4f, 0.6f);
                var grip = new Vector3(-0.022f, 0.009f, 0f);
                HookClaw(m, grip, Vector3.right, Vector3.down, 0.055f, 0.0065f, toad);
                m.Ellipsoid(grip, Vector3.right * 0.009f, Vector3.up * 0.008f, Vector3.forward * 0.008f, Matte(0.5f, 0.2f, 0.16f, 0.3f), 8, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                // A second, translucent copy of the same claw is offset 0.011 in z and turned
                // −12°, inside a Push closed immediately after it.
                m.Push(new Vector3(0.004f, 0f, 0.011f), Quaternion.Euler(0f, -12f, 0f), Vector3.one);
                HookClaw(m, grip, Vector3.right, Vector3.down, 0.055f, 0.0065f, venom);
                m.Pop();
                GearMat.Shine(new Color(0.5f, 1f, 0.5f), 1.2f);
                return true;
            }
            case "VrockTalon":
            {
                var spur = Matte(0.05f, 0.05f, 0.05f, 0.6f);
                var ash = Matte(0.42f, 0.4f, 0.4f, 0.2f);
                var greyskin = Matte(0.55f, 0.58f, 0.48f, 0.05f);
                var heel = new Vector3(-0.06f, 0.013f, 0f);
                var tip = new Vector3(-0.005f, 0.014f, 0f);
                // The foreleg tube runs from heel to tip, tapering from radius 0.0115 to 0.0095.
                // It has five rings evenly spaced, as on the gryphon talon.
                m.Tube(heel, tip, 0.0115f, 0.0095f, ash, 9, true);
                for (int q = 0; q < 5; q++)
                {
                    m.Torus(Vector3.Lerp(heel, tip, (q + 0.5f) / 5f), Vector3.right, 0.0108f, 0.0022f, Matte(0.34f, 0.32f, 0.32f, 0.2f), 10, 4);
                }
                HookClaw(m, tip, Vector3.right, Vector3.down, 0.09f, 0.009f, spur);
                // The 26 bumps sit at radius 0.0105 around the tube axis, between the tube's end
                // radii. Their position along the tube and their angle are taken from separate Hs
                // arguments.
                for (int n = 0; n < 26; n++)
                {
                    float t = Hs(n + 400);
                    var cp = Vector3.Lerp(heel, tip, t);
                    float a = Hs(n + 430) * 6.2832f;
                    m.Ball(cp + new Vector3(0f, Mathf.Sin(a) * 0.0105f, Mathf.Cos(a) * 0.0105f), 0.0018f + 0.0016f * Hs(n + 460), greyskin, 5);
                }
                return true;
            }
            case "KoboldScale":
            {
                // Scale and ScaleY are given the same three dimensions (0.05, 0.038, 0.004) here.
                // This places the flakes on the scale's surface, so a change to one set of numbers
                // must be copied to the other.
                Scale(m, 0.05f, 0.038f, 0.004f, Matte(0.5f, 0.25f, 0.15f, 0.45f), Matte(0.36f, 0.17f, 0.1f, 0.5f));
                var flake = Matte(0.4f, 0.34f, 0.26f, 0.1f);
                for (int n = 0; n < 6; n++)
                {
                    // Subtracting 0.4 rather than 0.5 shifts the flakes' x spread toward +x by 0.1
                    // × 0.035.
                    float px = (Hs(n + 500) - 0.4f) * 0.035f, pz = (Hs(n + 520) - 0.5f) * RingR;
                    // The flakes are lifted 0.0006 above the surface height returned by ScaleY, so
                    // they sit just proud of it.
                    m.Ball(new Vector3(px, ScaleY(px, pz, 0.05f, 0.038f, 0.004f) + 0.0006f, pz), 0.0016f, flake, 4);
                }
                return true;
            }
            case "LizardfolkScale":
            {
                // As with the other scales, the dimensions passed here (0.075, 0.055, 0.005) must
                // match those given to ScaleY for the gloss spots below.
                Scale(m, 0.075f, 0.055f, 0.005f, Matte(FoldW, 0.36f, 0.2f, 0.5f), Matte(0.18f, 0.25f, 0.14f, 0.55f));
                var gloss = new GearMat(new Color(0.8f, 0.92f, 1f, 0.45f), 0f, 0.95f, 0.1f);
                for (int n = 0; n < 5; n++)
                {
                    float r = 0.003f + 0.0025f * Hs(n + 540);
                    float px = (Hs(n + 560) - 0.5f) * WandPommel, pz = (Hs(n + 580) - 0.5f) * 0.024f;
                    // Each gloss spot is raised by 0.3 of its own radius, so larger spots sit
                    // higher on the surface.
                    m.Ellipsoid(new Vector3(px, ScaleY(px, pz, 0.075f, 0.055f, 0.005f) + r * 0.3f, pz), Vector3.right * r, Vector3.up * r * 0.6f, Vector3.forward * r, gloss, 8, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                }
                return true;
            }
            case "PseudodragonScale":
            {
                // small glossy scale with three gilded beads
                Scale(m, 0.034f, 0.026f, 0.003f, new GearMat(new Color(0.78f, 0.36f, 0.18f), 0.75f, 0.75f, WandGripTop), new GearMat(new Color(0.95f, 0.6f, 0.3f), 0.8f, 0.8f, 0.2f));
                var gild = GearMat.Shine(new Color(1f, 0.7f, 0.35f), 1f);
                for (int ex = 0; ex < 3; ex++)
                {
                    // The three beads step 0.007 apart in x and 0.004 apart in z on a diagonal,
                    // centred at bx = −0.002. Each is set at the ScaleY height for the scale's
                    // dimensions.
                    float bx = -0.009f + ex * 0.007f, bz = (ex - 1) * 0.004f;
                    m.Ball(new Vector3(bx, ScaleY(bx, bz, 0.034f, 0.026f, 0.003f), bz), 0.0016f, gild, 5);
                }
                return true;
            }
            case "PitFiendScale":
            {
                // yellow flecks laid on the scale surface
                Scale(m, 0.14f, 0.1f, 0.009f, Matte(0.56f, 0.1f, 0.06f, 0.5f), Matte(0.28f, 0.05f, 0.04f, 0.5f));
                var fire = Matte(0.86f, 0.78f, 0.24f, 0.15f);
                for (int q = 0; q < 10; q++)
                {
                    // Subtracting 0.6 shifts the flecks toward −x. Each fleck is flattened to 0.35
                    // of its radius in y, so it lies flat on the ScaleY surface.
                    float qx = (Hs(q + 600) - 0.6f) * 0.1f, qz = (Hs(q + 620) - 0.5f) * 0.05f;
                    float rr = 0.004f + 0.006f * Hs(q + 640);
                    m.Ellipsoid(new Vector3(qx, ScaleY(qx, qz, 0.14f, 0.1f, 0.009f), qz), Vector3.right * rr, Vector3.up * rr * 0.35f, Vector3.forward * rr * 0.8f, fire, 7, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                }
                return true;
            }
            case "MedusaSerpentLock":
            {
                var curl = Matte(0.32f, 0.46f, 0.2f, 0.45f);
                var moss = Matte(0.16f, 0.24f, 0.1f, 0.45f);
                var bone = Matte(0.7f, 0.68f, 0.42f, 0.4f);
                // sp is the lock's centre line, running from x = −0.09 to 0.08 with a sideways
                // sine wave of amplitude WandPommel.
                Func<float, Vector3> sp = t => new Vector3(-0.09f + 0.17f * t, 0.009f, WandPommel * Mathf.Sin(t * 6.2832f * 0.9f));
                for (int s = 0; s < 10; s++)
                {
                    float a = s / 10f;
                    // The body is built as ten overlapping short paths, each running from sp(a −
                    // 0.1) to sp(a), with alternating materials that give a banded look. Max(0f,
                    // …) keeps the first segment's start on the curve.
                    m.Path(Curve(t => Vector3.Lerp(sp(Mathf.Max(0f, a - 0.1f)), sp(a), t), 4), u => Mathf.Lerp(0.003f, 0.0004f, u), s % 2 == 0 ? curl : moss, 8, true, 0.85f);
                }
                var tail = sp(0.925f);
                // The head direction is taken from the curve between t = 0.9 and t = 0.925. The
                // face is then pushed 0.01 past the tail point in that direction.
                var fwd = (sp(0.925f) - sp(0.9f)).normalized;
                var face = tail + fwd * 0.01f + new Vector3(0f, 0.001f, 0f);
                m.Ellipsoid(face, Vector3.right * 0.016f, Vector3.up * 0.0075f, Vector3.forward * 0.011f, curl, 10);
                m.Ellipsoid(face + new Vector3(0.008f, -0.004f, 0f), Vector3.right * StrapThickF78, Vector3.up * 0.003f, Vector3.forward * 0.009f, bone, 8);
                foreach (float lz in new float[] { -1f, 1f })
                {
                    m.Ball(face + new Vector3(0.006f, 0.005f, lz * 0.0075f), 0.0024f, GearMat.Gem(new Color(0.95f, 0.8f, 0.15f), 0.4f), 6);
                    // The two fangs hang from the front of the face, 0.004 apart either side of
                    // the centre line in z. They taper to 0.0002 at the tip.
                    m.Tube(face + new Vector3(0.013f, -0.003f, lz * 0.004f), face + new Vector3(0.015f, -0.009f, lz * 0.004f), 0.0013f, 0.0002f, Matte(0.95f, 0.93f, 0.86f, 0.5f), 4, true);
                }
                // The tongue is a constant 0.0008-thick path that starts at the snout and runs
                // forward.
                m.Path(new[] { face + Vector3.right * 0.015f, face + new Vector3(0.024f, -0.002f, 0f), face + new Vector3(RingY, -0.003f, 0.004f) }, u => 0.0008f, Matte(0.7f, 0.15f, 0.2f, 0.4f), 4);
                return true;
            }
            case "IncubusLock":
            {
                // black and plum strands gathered by a red tie
                var inky = new GearMat(new Color(0.05f, 0.04f, 0.06f), 0.15f, 0.88f, 0f);
                var plum = new GearMat(new Color(0.2f, 0.16f, 0.3f), 0.2f, 0.9f, 0f);
                for (int k = 0; k < 9; k++)
                {
                    // kk copies the loop counter so each lambda keeps its own strand index.
                    int kk = k;
                    // Strand height depends on kk % 4: values 0 and 1 give −0.014 and values 2 and
                    // 3 give +0.014. This splits the strands into two layers. Their z offsets
                    // spread from −0.0112 for kk = 0 to 0.0112 for kk = 8.
                    Func<float, Vector3> wv = t => new Vector3(-0.1f + 0.2f * t + 0.008f * Mathf.Sin(t * 2f + kk), 0.007f + 0.007f * t + 0.014f * Mathf.Sign((kk % 4) - 1.5f), (kk - 4) * 0.0028f + 0.004f * Mathf.Sin(t * 4f + kk));
                    // Strands 0, 4 and 8 use the plum material, and the other six are black.
                    m.Path(Curve(wv, 18), u => Mathf.Lerp(0.0024f, 0.0006f, u), kk % 4 == 0 ? plum : inky, 5);
                }
                var emptiness = new GearMat(new Color(0.72f, 0.06f, 0.1f), 0f, 0.6f, 0f);
                // The tie and both bow loops share x = −0.062. The loops sit above it on either
                // side in z, and the two ribbon ends trail back toward −0.08.
                m.Torus(new Vector3(-0.062f, 0.008f, 0f), Vector3.right, 0.0125f, 0.0026f, emptiness, 14, 4);
                foreach (float zz in new float[] { -1f, 1f })
                {
                    m.Ellipsoid(new Vector3(-0.062f, 0.022f, zz * 0.009f), Vector3.right * 0.003f, Vector3.up * 0.007f, Vector3.forward * 0.009f, emptiness, 8, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                    m.Path(new[] { new Vector3(-0.062f, 0.015f, 0f), new Vector3(-0.07f, 0.01f, zz * StrapThickF78), new Vector3(-0.08f, 0.004f, zz * RingR) }, u => 0.0018f, emptiness, 4, true, 0.4f);
                }
                return true;
            }
            case "FireGiantEmberBraid":
            {
                var ash = Matte(0.14f, 0.11f, 0.1f, 0.2f);
                var soot = Matte(0.24f, 0.14f, 0.1f, 0.2f);
                var char_ = Matte(0.08f, 0.07f, 0.07f, 0.2f);
                // The braid's centre line runs from x = −0.09 to 0.07. Braid's last argument
                // scales it from 1 at the root down to 0.75 at the end.
                var path = Curve(t => new Vector3(-0.09f + 0.16f * t, StrapThickF78, RingR * Mathf.Sin(t * 3.4f)), 22);
                Braid(m, path, 0.0085f, new[] { ash, soot, char_ }, u => Mathf.Lerp(1f, 0.75f, u));
                // A bronze cuff of radius 0.017 wraps the root of the braid, from x = −0.098 to
                // −0.08.
                m.Tube(new Vector3(-0.098f, StrapThickF78, 0f), new Vector3(-0.08f, StrapThickF78, 0f), 0.017f, 0.017f, GearMat.Metal_(GearMat.Bronze, 0.55f), 14, true);
                var seam = GearMat.Shine(new Color(1f, 0.45f, 0.1f), 1.6f);
                var tuftSpark = GearMat.Shine(new Color(1f, 0.8f, 0.3f), 2f);
                // The last sample of the braid path anchors the glowing tuft and sparks, so they
                // follow the path if its curve changes.
                var tail = path[path.Count - 1];
                Tuft(m, tail, new Vector3(1f, 0f, 0.3f), RingY, 0.003f, seam, 10, 0.016f, 81, 0.05f);
                for (int n = 0; n < 5; n++)
                {
                    m.Ball(tail + new Vector3(0.01f + 0.008f * n, 0.015f + 0.008f * Hs(n + 800), (Hs(n + 820) - 0.5f) * RingR), 0.0018f, tuftSpark, 5);
                }
                // This case leaves the switch with break and reaches the shared return true at the
                // end, like the rest of the cases below.
                break;
            }
            case "FrostGiantBraid":
            {
                var strand0 = Matte(0.86f, 0.9f, 0.96f, 0.25f);
                var strand1 = Matte(0.7f, 0.78f, 0.88f, 0.25f);
                var strand2 = Matte(0.94f, 0.95f, 0.97f, 0.25f);
                var path = Curve(t => new Vector3(-0.1f + 0.19f * t, 0.015f, -0.018f * Mathf.Sin(t * 3f)), 24);
                // Three pale strand materials are braided along a path from x = −0.1 to 0.09,
                // thinning to 0.8 at the end.
                Braid(m, path, 0.0105f, new[] { strand0, strand1, strand2 }, u => Mathf.Lerp(1f, 0.8f, u));
                m.Tube(new Vector3(-0.11f, 0.015f, 0f), new Vector3(-0.088f, 0.015f, 0f), 0.021f, 0.021f, GearMat.Metal_(new Color(0.42f, 0.44f, 0.48f), 0.5f), 14, true);
                var rime = new GearMat(new Color(0.72f, 0.88f, 1f, 0.42f), 0.1f, 0.95f, 0.15f);
                // GetRange(12, 13) takes path indices 12 to 24. This needs Curve to return at
                // least 25 points for a count of 24, so the count must not be lowered without
                // adjusting this range and the gem indices.
                m.Path(path.GetRange(12, 13), u => RingR * Mathf.Lerp(1f, 0.75f, u), rime, 10);
                var glacier = GearMat.Gem(new Color(0.7f, 0.9f, 1f), 0.5f);
                for (int n = 0; n < 9; n++)
                {
                    // The ice gems sit on every second path point from index 3 to 19.
                    var sp = path[3 + n * 2];
                    float th = Hs(n + 900) * 3.1416f;
                    // Each gem points mostly sideways, at an angle th around x, with a small +x
                    // lean of 0.2 before normalising. It is pushed out StrapThickF78 from the path
                    // point.
                    var dir = new Vector3(0.2f, Mathf.Sin(th), Mathf.Cos(th)).normalized;
                    m.Gem(sp + dir * StrapThickF78, dir, 0.0065f, glacier, 6, 0.4f, 1.8f, 0.55f, 1f);
                }
                break;
            }
            case "AnkhegChitin":
            {
                var brown = new GearMat(new Color(FoldW, 0.25f, 0.11f), 0.3f, 0.85f, 0f);
                var yellowEdge = new GearMat(new Color(WandGripTop, 0.1f, 0.05f), 0.3f, 0.85f, 0f);
                var wound = Matte(0.52f, 0.46f, 0.22f, 0.5f);
                // The shell is an ellipsoid with half-axes 0.075, RingY and 0.055. It is called
                // with 0 instead of −1.5707964 as its first angle bound, unlike the flake-style
                // ellipsoids elsewhere.
                m.Ellipsoid(Vector3.zero, Vector3.right * 0.075f, Vector3.up * RingY, Vector3.forward * 0.055f, brown, 16, 0f, 1.5707964f, 0, 0f, 6.2831855f, false);
                // The rim ring's axes, 0.073 and 0.053, are just inside the shell's 0.075 and
                // 0.055, so it follows the shell's base outline.
                m.Torus(new Vector3(0f, 0.002f, 0f), Vector3.right * 0.073f, Vector3.forward * 0.053f, 0.004f, wound, 22, 5);
                for (int l = -1; l <= 1; l++)
                {
                    // Three ridges cross the shell at x = −RingY, 0 and RingY.
                    float x = l * RingY;
                    // h is the shell's height above x on the elliptical profile, sqrt(1 −
                    // (x/0.075)²) × RingY. At x = 0 it is the full RingY.
                    float h = RingY * Mathf.Sqrt(Mathf.Max(0f, 1f - x / 0.075f * (x / 0.075f)));
                    // Each ridge follows the shell's cross-section at x. w sweeps the narrowed
                    // width, and y drops by the same ellipse rule toward the sides, with a 0.001
                    // lift so it sits on the surface. The Max(0.01f, …) keeps the divisor above
                    // zero near the shell's x ends.
                    var rim = Curve(t => { float w = Mathf.Lerp(-0.05f, 0.05f, t) * Mathf.Sqrt(Mathf.Max(0f, 1f - x / 0.075f * (x / 0.075f))); float y = h * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(w / (0.055f * Mathf.Sqrt(Mathf.Max(0.01f, 1f - x / 0.075f * (x / 0.075f)))), 2f))); return new Vector3(x, y + 0.001f, w); }, 12);
                    m.Path(rim, u => 0.003f, yellowEdge, 5);
                }
                break;
            }
            case "RemorhazChitin":
            {
                var ivory = new GearMat(new Color(0.74f, 0.8f, 0.86f), 0.05f, 0.4f, 0f);
                var rubedo = GearMat.Shine(new Color(1f, 0.22f, 0.05f), 2.2f);
                var crack = Matte(0.32f, 0.36f, 0.44f, 0.4f);
                var coreGlow = GearMat.Shine(new Color(1f, 0.38f, 0.1f), 1.6f);
                for (int l = 0; l < 3; l++)
                {
                    // Three overlapping plates step WandPommel apart in x, each one smaller. For l
                    // = 2, for example, rh = 0.02 and rl = 0.048.
                    float rx = -0.05f + l * WandPommel, rh = 0.026f - 0.003f * l, rl = 0.06f - 0.006f * l;
                    m.Ellipsoid(new Vector3(rx, 0f, 0f), Vector3.right * 0.034f, Vector3.up * rh, Vector3.forward * rl, ivory, 16, 0f, 1.5707964f, 0, 0f, 6.2831855f, false);
                    // Only the second and third plates get a glowing seam, set 0.028 behind each
                    // one's centre along its edge, with axes just over the plate's.
                    if (l > 0) m.Torus(new Vector3(rx - 0.028f, 0.001f, 0f), Vector3.forward * (rl + 0.001f), Vector3.up * (rh + 0.0005f), 0.0042f, rubedo, 16, 5, 0f, 3.1416f, 1f);
                    var fissure = new List<Vector3>();
                    // The fissure has nine points across each plate in x, from −0.028 to 0.028 of
                    // its centre. Their heights follow the plate's profile sqrt(1 − (z/0.034)²) ×
                    // rh, lowered 0.0008 so the crack sinks into the surface.
                    for (int s = 0; s <= 8; s++)
                    {
                        float t = s / 8f, z = Mathf.Lerp(-0.028f, 0.028f, t);
                        fissure.Add(new Vector3(rx + z, rh * Mathf.Sqrt(Mathf.Max(0f, 1f - z / 0.034f * (z / 0.034f))) - 0.0008f, 0f));
                    }
                    m.Path(fissure, u => 0.0032f, crack, 6, true, 0.7f);
                    foreach (float zz in new float[] { -1f, 1f })
                    {
                        // Two vents per plate sit at 0.86 of its height and 0.45 of its depth on
                        // either side. Each is a glowing bead with a spike leaning outward on its
                        // own side.
                        var at = new Vector3(rx, rh * 0.86f, zz * rl * 0.45f);
                        var dir = new Vector3(0.25f, 1f, zz * 0.55f).normalized;
                        m.Ball(at, 0.0042f, coreGlow, 8);
                        m.Tube(at, at + dir * 0.014f, 0.0045f, 0.0008f, crack, 8, true);
                    }
                }
                break;
            }
            case "SeaHagEye":
            {
                // a pale eye under a glass shell, veined, with dark lids
                var fc = new Vector3(0f, RingY, 0f);
                float fr = RingY;
                // The glass shell below has radius 1.015 × fr, just larger than the eyeball built
                // by EyeBall, so it covers it.
                EyeBall(m, fc, fr, new Vector3(0.75f, 0.2f, 0.5f), Matte(0.9f, 0.91f, 0.88f, 0.6f), new GearMat(new Color(0.78f, 0.8f, 0.82f), 0f, 0.6f, 0.05f), Matte(0.6f, 0.62f, 0.66f, 0.6f), 0.48f, false, 0.06f);
                var glass = new GearMat(new Color(0.95f, 0.96f, 0.97f, 0.5f), 0f, 0.8f, 0f);
                m.Ellipsoid(fc, Vector3.right * fr * 1.015f, Vector3.up * fr * 1.015f, Vector3.forward * fr * 1.015f, glass, 14, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                var vein = Matte(0.62f, 0.3f, 0.34f, 0.5f);
                for (int v = 0; v < 6; v++)
                {
                    // The six veins start at angles 1.05 apart, from 0 to 5.25 radians, spread
                    // around the eye's axis.
                    float ang = v * 1.05f;
                    // Each vein runs from a point on the back of the eye to a point further
                    // forward, turned 0.3 radians. The Slerp midpoint is pushed out to 1.025 fr
                    // and the ends to 1.02 fr, so the vein sits just outside the 1.015 glass
                    // shell.
                    var path = new[] { fc + new Vector3(-0.8f, Mathf.Sin(ang) * 0.6f, Mathf.Cos(ang) * 0.6f).normalized * fr * 1.02f, fc + Vector3.Slerp(new Vector3(-0.8f, Mathf.Sin(ang) * 0.6f, Mathf.Cos(ang) * 0.6f).normalized, new Vector3(-0.1f, Mathf.Sin(ang + 0.3f) * 0.99f, Mathf.Cos(ang + 0.3f) * 0.99f).normalized, 0.5f) * fr * 1.025f, fc + new Vector3(-0.1f, Mathf.Sin(ang + 0.3f) * 0.99f, Mathf.Cos(ang + 0.3f) * 0.99f).normalized * fr * 1.02f };
                    m.Path(path, u => 0.0011f * (1f - 0.6f * u), vein, 4);
                }
                var dark = Matte(0.2f, 0.36f, 0.18f, 0.6f);
                for (int lid = 0; lid < 4; lid++)
                {
                    var eyelid = new List<Vector3>();
                    // The four lids are spaced StrapThickF78 apart in z, offset by WandHeadScale.
                    // |z| must stay below fr or the Sqrt in the next step gets a negative
                    // argument.
                    float z = (lid - WandHeadScale) * StrapThickF78;
                    for (int s = 0; s <= 8; s++)
                    {
                        float t = s / 8f;
                        // x is the sphere's rear surface at that z, minus sqrt(fr² − z²). Each lid
                        // is moved 0.0006 further forward than the one before, so lids overlap
                        // instead of coinciding.
                        float x = -fr * Mathf.Sqrt(1f - z * z / (fr * fr)) + 0.0006f * lid;
                        eyelid.Add(new Vector3(x, -0.0014f + 0.004f * Mathf.Sin(t * 3.1416f), z * (-0.8f + t * 1.4f) + 0.001f));
                    }
                    // The ribbon width passed is the midpoint of 0.006 and 0.003, which is 0.0045.
                    Ribbon(m, Curve(t => Trace(t, p => new Vector3(-0.8f, 0f, p.x), fr * 1.3f, p => new Vector3(-0.8f, 0f, p.x), fr * 1.3f, eyelid), 8), Mathf.Lerp(0.006f, 0.003f, 0.5f), 0.0014f, dark);
                }
                break;
            }
            case "HydraBlood":
            {
                var glass = new GearMat(new Color(0.82f, 0.92f, 0.88f, 0.3f), 0f, 0.95f, 0f);
                var dried = new GearMat(new Color(WandGripTop, 0.5f, 0.16f), 0f, 0.85f, 0.25f);
                // The vial outline's second coordinates climb from 0 to 0.088. Its first
                // coordinates start and end at 0.001, so the lathed shape closes near the axis at
                // the base and at the top.
                var prof = new[] { new Vector2(0.001f, 0f), new Vector2(0.028f, 0.002f), new Vector2(0.034f, 0.025f), new Vector2(RingY, 0.05f), new Vector2(StrapThickF78, 0.066f), new Vector2(0.01f, 0.084f), new Vector2(0.013f, 0.088f), new Vector2(0.001f, 0.088f) };
                m.LatheS(Vector3.zero, Vector3.up, prof, glass, 18);
                // The dried-blood profile lies slightly inside the glass one at each height and
                // stops at 0.047, so it fills only the lower part of the vial.
                var prof2 = new[] { new Vector2(0.001f, 0.0022f), new Vector2(0.027f, 0.0035f), new Vector2(0.0332f, 0.025f), new Vector2(0.0292f, 0.046f), new Vector2(0.001f, 0.047f) };
                m.LatheS(Vector3.zero, Vector3.up, prof2, dried, 16);
                var cork = Matte(0.5f, WandGripTop, 0.08f, 0.5f);
                var mark = Matte(0.24f, 0.46f, 0.22f, 0.45f);
                // The cork runs from 0.08 to 0.096, overlapping the vial's top at 0.088.
                m.Tube(new Vector3(0f, 0.08f, 0f), new Vector3(0f, 0.096f, 0f), 0.011f, StrapThickF78, cork, 12, true);
                for (int n = 0; n < 3; n++)
                {
                    // Three serpent heads are spaced 2.0944 radians, one third of a turn, apart
                    // around the top of the cork.
                    float an = n * 2.0944f;
                    var dir = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                    var at = new Vector3(0f, 0.096f, 0f) + dir * 0.004f;
                    // Each neck rises from the cork along dir, reaching 0.016 out and 0.022 up,
                    // and the head ellipsoid is set just beyond that tip.
                    var tip = at + dir * 0.016f + Vector3.up * 0.022f;
                    m.Path(new[] { at, at + dir * 0.004f + Vector3.up * StrapThickF78, tip }, u => Mathf.Lerp(0.0035f, 0.0028f, u), mark, 6);
                    m.Ellipsoid(tip + dir * 0.004f, dir * 0.007f, Vector3.up * 0.0035f, Vector3.Cross(dir, Vector3.up) * 0.004f, mark, 8, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
                    foreach (float ez in new float[] { -1f, 1f })
                    {
                        // The two eyes sit either side of each head, along dir × up.
                        m.Ball(tip + dir * 0.006f + Vector3.up * 0.003f + Vector3.Cross(dir, Vector3.up) * ez * 0.0028f, 0.0011f, GearMat.Gem(new Color(0.95f, 0.75f, 0.1f), 0.4f), 4);
                    }
                }
                // The twine wraps the vial at height 0.07, below the cork.
                m.Torus(new Vector3(0f, 0.07f, 0f), Vector3.up, StrapThickF78, 0.0016f, Twine, 14, 4);
                break;
            }
            // Ids that are in PC2C2Ids but have no case here end up here and report false, after
            // being marked above.
            default:
                return false;
        }
        // Reached by the cases that end with break.
        return true;
    }
}
