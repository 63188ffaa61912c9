/*
 * Builds a waist belt mesh for a body and attaches it to the hips. BeltCore measures the waist
 * cross-section and picks materials by belt id. It then lays the strap and draws a buckle
 * magnified about the strap's front centre. Strap decorations are queued and only run after that
 * magnification is popped. The strap helpers space items evenly around the waist with a gap at the
 * front where the buckle sits. StrapStuds reads the shared StrapK field, so BeltCore must set it
 * before the queued actions run.
 */
using UnityEngine;

namespace FairyRace {
    public static partial class FefGearModels {
        static void BeltCore(GearDesign d, GearBody b, string id) {
            // k scales every dimension below, so the whole belt grows or shrinks with the body.
            float k = b.K;
            // Fallback ellipse radii derived from hip separation, used only when no waist section
            // can be measured.
            float rx = b.HipSep * 0.98f, rz = b.HipSep * 0.74f;
            GearMesh m = new GearMesh();
            float[] waist = null;
            Vector3 waistC = Vector3.zero;
            // The section search width is at least 0.3k and grows with hip separation, so a wide
            // body is not clipped.
            if (b.HasSurf && b.Section(b.Waist(), 0f, 0.035f * k,
                Mathf.Max(0.3f * k, b.HipSep * 1.9f), out Vector3 c, out float hx, out float hz)) {
                // Only the horizontal offset of the section centre is kept; the translation pushed
                // below carries no height.
                waistC = new Vector3(c.x, 0f, c.z);
                // Samples 48 radii around the centre, searching out to 1.4 times the larger
                // half-extent.
                waist = b.Polar(b.Waist(), 0f, 0.035f * k, Mathf.Max(hx, hz) * 1.4f, 48, waistC);
                rx = hx + 0.009f * k; rz = hz + 0.009f * k;
                if (waist != null) {
                    float maxCos = 0f, maxSin = 0f;
                    // Converts the polar profile into ellipse radii: rx is the farthest reach
                    // along x and rz along z. A sample of radius 0.1 at angle 0 makes maxCos at
                    // least 0.1.
                    for (int s = 0; s < 48; s++) {
                        float a = 2f * Mathf.PI * s / 48;
                        maxCos = Mathf.Max(maxCos, Mathf.Abs(Mathf.Cos(a)) * waist[s]);
                        maxSin = Mathf.Max(maxSin, Mathf.Abs(Mathf.Sin(a)) * waist[s]);
                    }
                    rx = maxCos + 0.009f * k; rz = maxSin + 0.009f * k;
                }
                // Everything drawn afterwards is relative to the waist centre. The single Pop near
                // the end pairs with the later buckle scale, so this translation stays in place
                // for the deferred strap items.
                m.Push(Matrix4x4.Translate(waistC));
            }
            float h = 0.026f * k;
            GearMat leather, metal, accent;
            switch (id) {
            case "BeltHillGiant":
                leather = GearMat.Leather(new Color(0.42f, 0.27f, 0.15f));
                metal = GearMat.Stone(new Color(0.55f, 0.53f, 0.48f));
                accent = GearMat.Stone(new Color(0.40f, 0.38f, 0.34f));
                break;
            case "BeltFrostGiant":
                leather = GearMat.Leather(new Color(0.24f, 0.32f, 0.42f));
                metal = GearMat.Metal_(GearMat.Steel, 0.65f);
                accent = GearMat.Gem(new Color(0.65f, 0.9f, 1f), 0.6f);
                break;
            case "BeltFireGiant":
                leather = GearMat.Leather(new Color(0.30f, 0.09f, 0.06f));
                metal = GearMat.Metal_(GearMat.Bronze, 0.65f);
                accent = GearMat.Gem(new Color(1f, 0.32f, 0.08f), 0.9f);
                break;
            case "BeltStormGiant":
                leather = GearMat.Leather(new Color(0.10f, 0.15f, 0.32f));
                metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                accent = GearMat.Shine(new Color(0.85f, 0.92f, 1f), 1.3f);
                break;
            case "BeltStoneGiant":
            case "BeltCloudGiant":
                // Stone and Cloud belts get all three materials from a shared helper instead of
                // literal colours.
                FefPotionModels.GiantBeltMatsF710(id, out leather, out metal, out accent);
                break;
            default:
                leather = GearMat.Leather(new Color(0.22f, 0.15f, 0.1f));
                metal = GearMat.Metal_(GearMat.Iron, 0.45f);
                accent = GearMat.Metal_(GearMat.Copper, 0.65f);
                // Only the plain belt gets the taller 0.036k band height.
                h = 0.036f * k;
                break;
            }
            // For example, the plain belt ends at h = 0.054k and the named belts at 0.039k.
            h *= 1.5f;
            // For giant belts the strap is given null materials here, and a band for these belts
            // is queued below.
            bool giantBelt = FefPotionModels.IsGiantBeltF710(id);
            // StrapStuds uses this static field rather than a parameter, so it must be set before
            // the deferred actions run.
            StrapK = k;
            FefPotionModels.GiantStrapF78(m, id, waist, rx, rz, h, k,
                giantBelt ? null : (GearMat?)leather,
                giantBelt ? null : (GearMat?)metal);
            // Front centre fitted to the strap's outer surface.
            Vector3 bPos = new Vector3(0f, 0f, FefPotionModels.StrapFrontOuterF78(waist, rx, rz, k)
                + (id == "BeltStoneGiant" ? 0.004f * k * (s_show ? 2.4f : 1.3f)
                   : (giantBelt ? 0.0005f * k : 0.003f * k)));
            // The buckle magnification is larger in show mode, and larger still for giant belts.
            float fs = s_show ? (giantBelt ? 2.4f : 1.9f) : 1.3f;
            // Strap decorations are queued because they must run after the buckle scale is popped.
            // They follow the true strap surface rather than being magnified about the buckle.
            var defer = new System.Collections.Generic.List<System.Action>();
            if (FefPotionModels.IsGiantBeltF710(id))
                defer.Add(() => FefPotionModels.GiantBeltBandF710(m, id, waist, rx, rz, h, k));
            // Scales about bPos instead of the origin. With fs = 1.3, a point 0.01k to the right
            // of bPos lands 0.013k to the right, and bPos itself stays fixed.
            m.Push(Matrix4x4.Translate(bPos) * Matrix4x4.Scale(Vector3.one * fs)
                * Matrix4x4.Translate(-bPos));
            switch (id) {
            case "BeltHillGiant":    // leather belt, stone buckle and plates
                // Lathes a profile around the forward axis with 18 segments, forming a round stone
                // boss with a rounded rim.
                m.Lathe(bPos, Vector3.forward, new[] {
                    new Vector2(0, 0), new Vector2(0.034f*k, 0), new Vector2(0.036f*k, 0.006f*k),
                    new Vector2(0.030f*k, WrapBand*k), new Vector2(0, 0.013f*k)
                }, metal, 18);
                m.Plate(new[] { new Vector2(-0.004f, 0.022f), new Vector2(0.004f, 0.022f),
                    new Vector2(0.004f, -0.022f), new Vector2(-0.004f, -0.022f) }.Scale(k), bPos + Vector3.forward * 0.013f * k,
                    Vector3.right, Vector3.up, 0.003f * k, accent);
                m.Plate(new[] { new Vector2(-0.016f, WrapBand), new Vector2(-0.012f, 0.016f), new Vector2(0.016f, -0.012f),
                    new Vector2(WrapBand, -0.016f) }.Scale(k), bPos + Vector3.forward * 0.013f * k,
                    Vector3.right, Vector3.up, 0.003f * k, accent);
                // Studs sit slightly above the strap centre line at 0.2h.
                defer.Add(() => StrapStuds(m, waist, rx, rz, h * 0.2f, 0.006f * k, 10, metal));
                break;
            case "BeltFrostGiant":   // pale belt, steel buckle + ice gems
                m.Box(bPos, new Vector3(0.05f * k, 0.05f * k, 0.008f * k), metal);
                for (int i = 0; i < 5; i++) {
                    // Fans the 5 gems from -0.9 to 0.9 radians in 0.45 steps. Each points partly
                    // forward because of the 0.4 z component.
                    float a = -0.9f + i * 0.45f;
                    Vector3 dir = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0.4f).normalized;
                    m.Gem(bPos + Vector3.forward * 0.008f * k + dir * 0.008f * k, dir,
                        0.006f * k, accent, 6, 0.4f, 2.6f, 0.55f, 1f);
                }
                defer.Add(() => StrapPlates(m, waist, rx, rz, h, 8, metal, k));
                break;
            case "BeltFireGiant":    // red leather, gold plates, ruby at every side
                var fireOuter = new System.Collections.Generic.List<Vector2> { new Vector2(-0.044f,-0.026f), new Vector2(-0.052f,0), new Vector2(-0.044f,0.026f), new Vector2(-0.02f,0.04f), new Vector2(FollowCap,0.04f), new Vector2(0.044f,0.026f), new Vector2(0.052f,0), new Vector2(0.044f,-0.026f), new Vector2(FollowCap,-0.04f), new Vector2(-0.02f,-0.04f) };
                var fireGold = new System.Collections.Generic.List<Vector2> { new Vector2(-0.038f,-0.02f), new Vector2(-0.044f,0), new Vector2(-0.038f,0.02f), new Vector2(-0.017f,0.033f), new Vector2(0.017f,0.033f), new Vector2(0.038f,0.02f), new Vector2(0.044f,0), new Vector2(0.038f,-0.02f), new Vector2(0.017f,-0.033f), new Vector2(-0.017f,-0.033f) };
                var fireFlame = new System.Collections.Generic.List<Vector2> { new Vector2(0f,0.034f), new Vector2(0.007f,0.018f), new Vector2(0.014f,0.026f), new Vector2(0.016f,0.006f), new Vector2(0.026f,0.014f), new Vector2(0.024f,-0.010f), new Vector2(0.012f,-0.026f), new Vector2(-0.012f,-0.026f), new Vector2(-0.024f,-0.010f), new Vector2(-0.026f,0.014f), new Vector2(-0.016f,0.006f), new Vector2(-0.014f,0.026f), new Vector2(-0.007f,0.018f) };
                var fireGoldMat = GearMat.Metal_(new Color(0.34f, 0.20f, 0.10f), 0.5f);
                var fireRuby = GearMat.Shine(new Color(1f, 0.5f, 0.08f), 0.7f);
                // The three plates stack forward in 0.004k steps, each drawn over the previous
                // one.
                m.Plate(fireOuter.Scale(k), bPos, Vector3.right, Vector3.up, 0.008f * k, fireGoldMat, true);
                m.Plate(fireGold.Scale(k), bPos + Vector3.forward * 0.004f * k, Vector3.right, Vector3.up, 0.006f * k, metal, true);
                m.Plate(fireFlame.Scale(k), bPos + Vector3.forward * 0.008f * k, Vector3.right, Vector3.up, 0.005f * k, fireRuby, true);
                m.Gem(bPos + Vector3.forward * 0.012f * k + Vector3.down * 0.006f * k, Vector3.forward, 0.012f * k, accent, 8, 0.45f, 0.9f, 0.55f, 1f);
                // Places four rubies at the buckle corners, at plus and minus 0.037k across and
                // 0.023k up.
                foreach (float sx in new[] { -1f, 1f })
                    foreach (float sz in new[] { -1f, 1f })
                        m.Cabochon(bPos + new Vector3(sx * 0.037f * k, sz * 0.023f * k, 0.008f * k),
                            Vector3.forward, 0.0045f * k, 0.0045f * k, 0.004f * k, fireRuby, 8);
                defer.Add(() => StrapPlates(m, waist, rx, rz, h, 6, metal, k));
                break;
            case "BeltStormGiant":   // navy, gold round buckle, lightning front
                m.Lathe(bPos, Vector3.forward, new[] { new Vector2(0,0), new Vector2(0.032f*k,0), new Vector2(0.032f*k,0.006f*k), new Vector2(0,0.008f*k) }, metal, 20);
                var bolt = new System.Collections.Generic.List<Vector2> { new Vector2(0.004f,0.026f), new Vector2(0.014f,0.026f), new Vector2(0.004f,0.004f), new Vector2(0.014f,0.004f), new Vector2(FrontFitGap,-0.028f), new Vector2(-0.002f,-0.004f), new Vector2(-0.012f,-0.004f) };
                m.Plate(bolt.Scale(k), bPos + Vector3.forward * 0.009f * k, Vector3.right, Vector3.up, 0.003f * k, accent);
                defer.Add(() => StrapStuds(m, waist, rx, rz, 0f, 0.005f * k, 14, metal));
                break;
            case "BeltStoneGiant":
            case "BeltCloudGiant":
                FefPotionModels.GiantBeltBuckleF710(m, id, bPos, k);
                break;
            default:                 // plain leather belt with belly clasp and small studs
                // A horizontal bar and a vertical bar cross to form the clasp, with a small accent
                // square set in front of both.
                m.Box(bPos + Vector3.forward * 0.004f * k, new Vector3(0.07f, 0.03f, 0.014f) * k, metal);
                m.Box(bPos + Vector3.forward * 0.004f * k, new Vector3(0.026f, 0.06f, 0.016f) * k, metal);
                m.Box(bPos + Vector3.forward * 0.013f * k, new Vector3(0.018f, 0.018f, 0.004f) * k, accent);
                defer.Add(() => StrapPlates(m, waist, rx, rz, h, 10, metal, k));
                // Two rows of small studs, one above and one below the strap centre line at plus
                // and minus 0.55h.
                defer.Add(() => StrapStuds(m, waist, rx, rz, h * 0.55f, 0.0035f * k, 20, accent));
                defer.Add(() => StrapStuds(m, waist, rx, rz, -h * 0.55f, 0.0035f * k, 20, accent));
                break;
            }
            // Removes the buckle scale, so the deferred actions draw at true size.
            m.Pop();
            foreach (var a in defer) a();
            // Attaches the mesh to the Hips at the waist value times the tuned "waist" factor.
            d.Add("Hips", "waist", b.Waist() * FefGearTune.Get("waist"), m);
        }

        // Helpers (rx/rz/h = the gear's own sections).
        static void Studs(GearMesh m, float rx, float rz, float y, float r, int n, GearMat mat) {
            // Angles are offset by half a step, so with n = 10 they fall at 18°, 54°, 90°... The
            // 90° stud is dropped, leaving 9.
            for (int i = 0; i < n; i++) {
                float a = 2 * Mathf.PI * (i + .5f) / n;
                if (Mathf.Abs(Mathf.DeltaAngle(a * 57.29578f, 90f)) < 22f) continue; // front gap
                // The stud normal is the ellipse gradient (cos/rx, sin/rz), not the radial
                // direction, so studs sit square to a flattened waist.
                m.Cabochon(new Vector3(Mathf.Cos(a) * rx * 1.02f, y, Mathf.Sin(a) * rz * 1.02f),
                    new Vector3(Mathf.Cos(a) / rx, 0, Mathf.Sin(a) / rz).normalized, r, r, r * .7f, mat, 8);
            }
        }
        /// <summary>
        /// Places n small plates on the measured strap surface, each facing outward and lying along
        /// the strap tangent.
        /// </summary>
        static void StrapPlates(GearMesh m, float[] waist, float rx, float rz, float h, int n,
                                GearMat mat, float k) {
            float band = WrapBand * k;
            for (int i = 0; i < n; i++) {
                float a = 2 * Mathf.PI * (i + .5f) / n;
                // Uses a 28° front window. With n = 8 the angles at 67.5° and 112.5° are both
                // within it, so 6 plates remain.
                if (Mathf.Abs(Mathf.DeltaAngle(a * 57.29578f, 90f)) < 28f) continue;
                FefPotionModels.StrapPointF78(waist, rx, rz, a, k, out Vector3 p, out Vector3 dir);
                Vector3 t = Vector3.Cross(Vector3.up, dir).normalized;
                // Pushes each plate out by half the band thickness plus 0.0012k, so it rests on
                // the strap's outer face.
                m.Box(p + dir * (band * 0.5f + 0.0012f * k), t * 0.014f * k, Vector3.up * h * 0.8f, dir * 0.003f * k, mat);
            }
        }
        /// <summary>
        /// Works like StrapPlates but takes its scale from StrapK.
        /// </summary>
        static void StrapStuds(GearMesh m, float[] waist, float rx, float rz, float y, float r, int n,
                                GearMat mat) {
            for (int i = 0; i < n; i++) {
                float a = 2 * Mathf.PI * (i + .5f) / n;
                // Uses a 26° window. With n = 14 (steps of about 25.7°), the studs near 64.3°, 90°
                // and 115.7° are dropped, leaving 11.
                if (Mathf.Abs(Mathf.DeltaAngle(a * 57.29578f, 90f)) < 26f) continue;
                FefPotionModels.StrapPointF78(waist, rx, rz, a, StrapK, out Vector3 p, out Vector3 dir);
                // The y offset lifts studs off the strap centre line; 0 keeps them centred.
                m.Cabochon(p + dir * (WrapBand * StrapK * 0.5f + 0.0005f * StrapK) + Vector3.up * y,
                    dir, r, r, r * .7f, mat, 8);
            }
        }
        /// <summary>
        /// An ellipse-only version of StrapPlates: plates go at 1.03 times the radii with a 25°
        /// front window, ignoring any measured waist profile.
        /// </summary>
        static void Plates(GearMesh m, float rx, float rz, float h, int n, GearMat mat, float k) {
            for (int i = 0; i < n; i++) {
                float a = 2 * Mathf.PI * (i + .5f) / n;
                if (Mathf.Abs(Mathf.DeltaAngle(a * 57.29578f, 90f)) < 25f) continue;
                Vector3 p = new Vector3(Mathf.Cos(a) * rx * 1.03f, 0, Mathf.Sin(a) * rz * 1.03f);
                Vector3 dir = new Vector3(Mathf.Cos(a) / rx, 0, Mathf.Sin(a) / rz).normalized;
                Vector3 t = Vector3.Cross(Vector3.up, dir).normalized;
                m.Box(p, t * 0.014f * k, Vector3.up * h * 0.8f, dir * 0.003f * k, mat);
            }
        }
    }
}
