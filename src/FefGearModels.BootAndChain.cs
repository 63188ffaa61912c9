/*
 * Builds procedural boot and neck-chain meshes, sized by the body scale k and, when the body has a
 * surface, measured against the skin. Boot turns the wearer's foot and shin into boot dimensions
 * with Reach ray probes and Section cross-sections, falling back to fixed k-scaled defaults when a
 * probe returns NaN. It hands the dimensions to BootFoot, which lofts the upper and adds the
 * style's extras. A shaft is then built up the shin with a callback that fits each height. Chain
 * traces a closed loop that dips to the pendant and, when following the skin, is lifted above and
 * pushed in front of the chest.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace FairyRace
{
    // Procedural worn models for the magic gear, each piece moulded to the wearer's own body.
    public static partial class FefGearModels
    {


        // ----- Feet --------------------------------------------------------------------------

        // Foot-local, origin at the ankle, +Z toward the toes.
        static void Boot(GearDesign d, GearBody b, BootStyle st, bool left)
        {
            float k = b.K;
            string side = b.Side(left);
            var foot = b.Foot(left);
            var inv = foot.inverse;
            var toe = inv.MultiplyPoint3x4(b.P(side + "ToeBase"));
            // Toe distance along the foot, never below 5 cm at k = 1: a toe bone at z = 0.03 with
            // k = 1 still gives len 0.05.
            float len = Mathf.Max(0.05f * k, toe.z);
            float sole = toe.y - 0.032f * k;
            // Default toe end when nothing is measured, e.g. len 0.1, k 1, Pointy 1 gives 0.155 +
            // 0.02 = 0.175.
            float top = len * 1.55f + 0.02f * k * st.Pointy;
            float half = 0.075f * k;
            float cx = 1f, cz = 1f;
            if (b.HasSurf)
            {
                float f = b.Reach(foot, new Vector3(0f, -0.04f * k, len * 0.5f),
                    Vector3.down, 0.06f * k, 0.98f, float.MaxValue);
                // The probe starts 4 cm below the ankle, so the sole sits at that start minus the
                // hit distance, with a further 3 mm gap (all times k).
                if (!float.IsNaN(f)) sole = -0.04f * k - f - 0.003f * k;
                float t = b.Reach(foot, new Vector3(0f, sole + 0.03f * k, len),
                    Vector3.forward, 0.05f * k, 0.99f, float.MaxValue);
                // The measured toe tip replaces the default, plus 1 cm and up to 2.5 cm more for a
                // pointy style.
                if (!float.IsNaN(t)) top = len + t + 0.01f * k + 0.025f * k * st.Pointy;
                float bk = b.Reach(foot, new Vector3(0f, sole + 0.05f * k, 0f),
                    Vector3.back, 0.05f * k, 0.98f, float.MaxValue);
                // Reach behind the ankle sets how far the heel extends, kept between 4 and 20 cm
                // times k.
                if (!float.IsNaN(bk)) half = Mathf.Clamp(bk + 0.008f * k, 0.04f * k, 0.2f * k);
                // Width across the instep and height over it scale the boot to the foot.
                if (b.Section(GearBody.AlongZ(foot), Mathf.Lerp(-half, top, 0.7f),
                    0.03f * k, 0.12f * k, out _, out float t2, out _, new Vector3(0f, 0f, -(sole + 0.04f * k))))
                    cx = Mathf.Clamp((t2 + 0.007f * k) / (0.054f * k), 0.8f, 2.4f);
                // Probes up from the sole at 55% of the way from heel to toe, limited to the
                // height between the sole and 1 cm below the ankle.
                float h = b.Reach(foot, new Vector3(0f, sole, Mathf.Lerp(-half, top, 0.55f)),
                    Vector3.up, 0.03f * k, 0.97f, -sole - 0.01f * k);
                // Instep height over a 6.8 cm reference gives the vertical scale; h 0.06 with k 1
                // gives (0.068)/(0.068) = 1.0, clamped to 0.8–2.4.
                if (!float.IsNaN(h)) cz = Mathf.Clamp((h + 0.008f * k) / (0.068f * k), 0.8f, 2.4f);
            }
            var fix = FefGearTune.Get("foot");
            var fm = new GearMesh();
            // Geometry is built for one side; the left boot is mirrored across X before anything
            // else is pushed.
            if (left) fm.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
            // Scaled about the sole level.
            fm.Push(Matrix4x4.Translate(new Vector3(0, sole, 0))
                * Matrix4x4.Scale(new Vector3(cx, cz, 1)) * Matrix4x4.Translate(new Vector3(0, -sole, 0)));
            // The measured toe end is passed as BootFoot's len and the heel reach as its heel, so
            // the upper runs from z = -half to z = top.
            BootFoot(fm, st, k, top, sole, half);
            // The tune matrix multiplies on the right, so its offset applies in foot-local space.
            d.Add(side + "Foot", "foot", foot * fix, fm);

            // Shaft fractions of 0.01 or below produce no shaft mesh at all.
            if (st.Shaft > 0.01f)
            {
                var shin = b.Shin(left);
                // Ankle-to-knee bone distance; the shaft length is this times st.Shaft, never
                // below 3 cm times k.
                float len2 = (b.P(side + "Leg") - b.P(side + "Foot")).magnitude;
                var sm = new GearMesh();
                if (left) sm.Push(Matrix4x4.Scale(new Vector3(-1, 1, 1)));
                Func<float, Vector4?> fit = null;
                string other = b.Side(!left);
                if (b.HasSurf)
                {
                    // Maps a height along the shin to a section centre and padded radii, or null
                    // when Section finds nothing at that height.
                    fit = y =>
                    {
                        // Heights under 7 cm times k are measured at 7 cm times k instead.
                        float yy = Mathf.Max(y, 0.07f * k);
                        var bi = shin.inverse;
                        var ownq = bi.MultiplyPoint3x4(b.P(other + "Foot"));
                        var bodyq = bi.MultiplyPoint3x4(b.P(other + "Leg"));
                        // Takes the point on the other leg's foot-to-leg segment at height yy;
                        // when both ends share a height the foot point is used to avoid dividing
                        // by near zero.
                        var yb = Mathf.Abs(bodyq.y - ownq.y) > 1e-4f
                            ? Vector3.Lerp(ownq, bodyq, (yy - ownq.y) / (bodyq.y - ownq.y)) : ownq;
                        if (!b.Section(shin, yy, 0.02f * k, 0.15f * k, out var c, out float rx, out float rz,
                            new Vector3(0f, yy, 0f), yb))
                            return null;
                        float pad = 0.007f * k;
                        // The centre's X is negated for the left side to match the mirror pushed
                        // onto sm; 7 mm times k of padding is added to each radius.
                        return new Vector4(left ? -c.x : c.x, c.z, rx + pad, rz + pad);
                    };
                }
                BootShaft(sm, st, k, Mathf.Max(0.03f * k, len2 * st.Shaft), fit);
                d.Add(side + "Leg", "shin", shin * FefGearTune.Get("shin"), sm);
            }
        }

        // +Z forward: a lofted upper over a flat sole, plus the style's extras.
        static void BootFoot(GearMesh m, BootStyle st, float k, float len, float sole, float heel)
        {
            // Heel lift in body units; zero for flat styles.
            float hi = st.Heel * k;
            float endSag = -0.006f * k;
            // Nine stations from heel (0) to toe (1), packed tighter near the toe where the shape
            // changes fastest.
            float[] us = { 0, 0.1f, 0.24f, 0.4f, 0.55f, 0.7f, 0.82f, 0.92f, 1f };
            var rings = new List<GearMesh.Ring>();
            var pts = new List<Vector2>();
            for (int j = 0; j < us.Length; j++)
            {
                float u = us[j];
                float z = Mathf.Lerp(-heel, len, u);
                // Top of the upper in three blended pieces: heel to 0.28 eases to endSag near
                // ankle height, 0.28 to 0.78 eases to the instep line, and the last stretch bends
                // to a toe height of 3.4 cm (round) down to 2.2 cm (pointy).
                float base_ = u < 0.28f ? Mathf.Lerp(sole + 0.08f * k + hi, endSag, Mathf.SmoothStep(0f, 1f, u / 0.28f))
                                        : u < 0.78f ? Mathf.Lerp(endSag, sole + 0.052f * k + hi * 0.3f, Mathf.SmoothStep(0f, 1f, (u - 0.28f) / 0.5f))
                                        : Mathf.Lerp(sole + 0.052f * k + hi * 0.3f, sole + Mathf.Lerp(0.034f, 0.022f, st.Pointy) * k, Mathf.Pow((u - 0.78f) / 0.22f, 1.6f));
                // Underside of the upper: full heel lift up to u 0.35, fading linearly to none at
                // u 0.6.
                float y = sole + 0.012f * k + (u < 0.35f ? hi : hi * Mathf.Clamp01(1f - (u - 0.35f) / 0.25f));
                // Half-width (local X): swells under the instep, then tapers to the toe.
                float hw = u < 0.3f ? Mathf.Lerp(0.038f, 0.047f, u / 0.3f)
                         : u < 0.72f ? Mathf.Lerp(0.047f, 0.054f, (u - 0.3f) / 0.42f)
                         : Mathf.Lerp(0.054f, Mathf.Lerp(0.034f, 0.008f, st.Pointy), Mathf.Pow((u - 0.72f) / 0.28f, 1.8f));
                hw *= k;
                // Each ring is centred between top and underside, with a vertical radius of half
                // the gap and at least 4 mm times k.
                float yc = (base_ + y) * 0.5f, ry = Mathf.Max(0.004f * k, (base_ - y) * 0.5f);
                // The final ring is shrunk to close the toe tip.
                if (u >= 0.999f) { ry = Mathf.Max(0.003f * k, ry * 0.55f); hw *= 0.6f; }
                // Past the midpoint the ring centre shifts toward -X, reaching -4 mm times k at
                // the toe.
                float lift = u > 0.5f ? -0.004f * k * (u - 0.5f) * 2f : 0f;
                rings.Add(new GearMesh.Ring(new Vector3(lift, yc, z), Vector3.right * hw, Vector3.up * ry));
                // Records each station's z and half-width plus 4 mm for the sole outline.
                pts.Add(new Vector2(z, hw + 0.004f * k));
            }
            m.Loft(rings, st.Main, 14, true, true);
            // Flat sole following the upper's outline.
            var under = new List<Vector2>();
            // Outline runs up the +X edge heel to toe, then back down the -X edge, giving a closed
            // loop of 18 points.
            for (int i = 0; i < pts.Count; i++) under.Add(new Vector2(pts[i].y, pts[i].x));
            for (int i = pts.Count - 1; i >= 0; i--) under.Add(new Vector2(-pts[i].y, pts[i].x));
            float sh = 0.014f * k;
            // A sole 1.4 cm times k thick, centred half its thickness above the sole line.
            m.Plate(under, new Vector3(0f, sole + sh * 0.5f, 0f),
                Vector3.right, Vector3.forward, sh, st.Sole, false);
            if (st.Heel > 0)
                m.Box(new Vector3(0f, sole + sh + hi * 0.5f, -heel * 0.55f),
                    new Vector3(0.06f * k, hi + 0.002f, 0.05f * k), st.Sole);
            if (st.Curl > 0)
            {
                // The toe rises and curls over.
                var o = new Vector3(-0.004f * k, sole + 0.02f * k, len);
                var arc = new List<Vector3>();
                // Seven points over 0.9π of a circle of radius 2.2 cm times k, starting at the toe
                // and rising up and forward.
                for (int i = 0; i <= 6; i++)
                {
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
                    // Six studs spread from behind the ankle to three quarters of the way to the
                    // toe, alternating +X for even i and -X for odd.
                    float z = Mathf.Lerp(-heel * 0.6f, len * 0.75f, i / 5f);
                    float x = (i % 2 == 0 ? 1 : -1) * 0.022f * k;
                    m.Tube(new Vector3(x, sole + 0.002f, z), new Vector3(x, sole - 0.012f * k, z), 0.005f * k, 0.0008f, GearMat.Metal_(GearMat.Iron, 0.5f), 6, true);
                }
            }
            if (st.Spring)
            {
                // A coil rising behind the heel.
                var h = new Vector3(0f, sole + 0.02f * k, -heel - 0.008f * k);
                var coil = new List<Vector3>();
                // 41 points making four turns that rise 7 cm times k, flattened to 70% depth front
                // to back.
                const int N = 40;
                const int turns = 4;
                const float amp = 0.011f;
                float rise = 0.07f * k;
                float r = amp * k;
                for (int j = 0; j <= N; j++)
                {
                    float a = (float)j / N * Mathf.PI * 2f * turns;
                    coil.Add(h + new Vector3(Mathf.Cos(a) * r, rise * j / N, Mathf.Sin(a) * r * 0.7f));
                }
                m.Path(coil, u => 0.0022f * k, st.Trim, 6, true);
            }
            if (st.Wings)
            {
                // Swept plumes at the heel.
                var plume = st.Accent ?? GearMat.Cloth(Color.white, "weave");
                // Two plumes on the +X side and one smaller on -X.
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
                        // Three stations per side: near the heel, midway, and 60% toward the toe.
                        float z = Mathf.Lerp(-heel * 0.3f, len * 0.6f, i / 2f);
                        // Each leg starts 4.6 cm times k out from the centre line, bends outward
                        // and ends 2 cm times k below its start.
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
                // Buckle placed a quarter of the way to the toe, 5 cm times k above the sole.
                var bk = new Vector3(0, sole + 0.05f * k, len * 0.25f);
                // The arc spans 0 to π, a half ring over the foot, with a small block on its +X
                // end.
                m.Torus(bk, Vector3.right * 0.047f * k, Vector3.up * 0.042f * k, 0.004f * k, st.Sole, 20, 6, 0, Mathf.PI, 1.8f);
                m.Box(bk + new Vector3(0.046f * k, 0.01f * k, 0), new Vector3(0.005f * k, 0.018f * k, 0.016f * k), st.Trim);
            }
        }


        public static string RingInfo = "";

        // Details of the last finger fit, appended to RingInfo.
        public static string FitInfo = "";


        // Chain: a loop round the neck that dips at the front to the pendant. With a surface it
        // follows the measured chest section and is kept above and in front of the skin.
        internal static void Chain(GearMesh m, float k, float front, float drop, Vector3 pend, GearMat mat, float r, GearBody b = null, bool follow = true)
        {
            var pts = new List<Vector3>();
            const int n = 40;
            // Fallback ellipse radii, overwritten by Section when the chain follows the skin.
            float rx = 0.072f * k, rz = 0.058f * k;
            var axis = Vector3.zero;
            // With no body the chest frame is the identity, so points stay in the caller's space.
            var chestHere = b != null ? b.Chest() : Matrix4x4.identity;
            // Without a body or surface, or when not told to follow it, the chain uses a fixed
            // 72 × 58 mm ellipse centred on the bone.
            bool curve = follow && b != null && b.HasSurf
                && b.Section(chestHere, 0.045f * k, 0.015f * k, 0.13f * k, out axis, out rx, out rz);
            if (curve)
            {
                // The skin's own ellipse, slightly fuller.
                rx = rx * 1.15f + 0.008f * k;
                // 15% fuller plus 8 mm times k, e.g. a 10 cm radius becomes 12.3 cm at k 1.
                rz = rz * 1.15f + 0.008f * k;
            }
            // n + 1 points; the first and last coincide at angles 0 and 2π, closing the loop.
            for (int i = 0; i <= n; i++)
            {
                float a = 2f * Mathf.PI * i / n;
                // cs is 0 at the back (angle 0) and 1 at the front (angle π).
                float cs = (1f - Mathf.Cos(a)) * 0.5f;
                float x = axis.x + Mathf.Sin(a) * rx * (1f + 0.25f * cs);
                // At cs 1 the ellipse term cancels, so the front point lands exactly at z = front;
                // at the back z is axis.z - rz.
                float z = axis.z - Mathf.Cos(a) * rz + cs * cs * (front - (axis.z + rz));
                // Height blends from 1.2 cm times k at the back to 4 mm above the pendant, the 2.2
                // power keeping most of the loop high.
                float y = Mathf.Lerp(0.012f * k, pend.y + 0.004f * k, Mathf.Pow(cs, 2.2f));
                if (curve)
                {
                    // Probes up from 20 cm times k below; a hit gives the skin height plus 4 mm, a
                    // miss keeps the plain height.
                    float got = b.Reach(chestHere, new Vector3(x, -0.2f * k, z),
                        Vector3.up, 0.012f * k, 0.98f, float.MaxValue);
                    float floor = float.IsNaN(got) ? y : -0.2f * k + got + 0.004f * k;
                    // The back half rests at the skin floor capped at 3 cm times k; the front half
                    // blends from there to the pendant.
                    y = cs < 0.5f ? Mathf.Min(0.03f * k, floor)
                        : Mathf.Lerp(Mathf.Min(0.03f * k, floor), pend.y + 0.004f * k, Mathf.Pow((cs - 0.5f) / 0.5f, 1.6f));
                    if (cs > 0.35f)   // keep the front part clear of the chest
                    {
                        // Probes forward from the bone axis at this point's height and pushes the
                        // point at least 4 mm in front of what it hits.
                        float fwd = b.Reach(chestHere, new Vector3(x, y, 0),
                            Vector3.forward, 0.02f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(fwd)) z = Mathf.Max(z, fwd + 0.004f * k);
                    }
                }
                pts.Add(new Vector3(x, y, z));
            }
            // The chain is a tube of constant radius r along the traced points.
            m.Path(pts, u => r, mat, 6, false);
        }


        public static readonly Dictionary<string, GearSlot> Slots = new Dictionary<string, GearSlot>();
        static readonly Dictionary<string, BootStyle> s_boots = new Dictionary<string, BootStyle>();
        /// <summary>
        /// Finger names in thumb-to-pinky order.
        /// </summary>
        static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

    }
}
