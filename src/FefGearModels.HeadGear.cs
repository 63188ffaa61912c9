/*
 * Builds the mesh for one head-gear item on a given body and attaches it to the body's head. A
 * head centre (hc) and half-sizes (ex, ey, ez) start from defaults scaled by the body factor k.
 * They are refined from the measured head surface when one exists, then moved by a race row or by
 * head-seat data. Circlet ids can have the centre replaced by a per-race circlet row. The local
 * WrapHeight gives the head's cross-section at a height, and each id's case places shapes around
 * it. Helm ids return early through the armory builder, other ids reach the switch, and
 * diagnostics are kept in static fields such as LastCircletInfo.
 */
using UnityEngine;

namespace FairyRace
{
    /// <summary>Gear models, by item id.</summary>
    public static partial class FefGearModels
    {
        /// <summary>Head gear: a woven headband with a front gem, a silver circlet with a
        /// hanging drop, night goggles, eagle eye lenses with a brow feather, a teleportation
        /// cap with crossing arches, a telepathy circlet with crossing arcs, a blasting circlet
        /// with upright plates, a disguise hat, and a steel helm for any other id.</summary>
        private static void HeadGear(GearDesign d, GearBody b, string id)
        {
            // Every position below is in the head's local space. Column 3 of this matrix is the
            // head's world position, which the head-seat branch uses to convert world heights into
            // local ones.
            Matrix4x4 head = b.Head();
            // Offsets are written in metres for a body with k = 1 and multiplied by k, so all gear
            // scales with the body.
            float k = b.K;
            GearMesh m = new GearMesh();
            // Default head: with k = 1 the centre is 90 mm up and 18 mm forward (+z is the front),
            // and the half-sizes are 90, 112 and 102 mm.
            Vector3 hc = new Vector3(0f, 0.09f * k, 0.018f * k);
            float ex = 0.090f * k, ey = 0.112f * k, ez = 0.102f * k;
            // FitHead only runs when the body has a surface, so without one hc and the half-sizes
            // keep their defaults. fit later decides whether WrapHeight and the Reach calls may
            // use the measured skull.
            bool fit = b.HasSurf && FitHead(b, head, ref hc, ref ex, ref ey, ref ez);
            // seatScale multiplies measured sections in WrapHeight and stays 1 unless a race row
            // supplies a scale.
            float seatScale = 1f;
            // Outside head-seat mode, a race's head row adds an offset to the fitted centre. Mm is
            // in millimetres, hence the division by 1000.
            if (b.RacePrefab != null && !RaceModel.HeadSeatGear)
            {
                HeadRow hr = RaceModel.HeadRowFor(b.RacePrefab);
                hc += hr.Mm / 1000f;
                seatScale = hr.Scale;
            }
            // In head-seat mode hc is rebuilt rather than offset. The ring height hc.y + 0.28·ey
            // is placed at want = CrownY − RingFrac·H in world space. For example, a crown at
            // 1.80, RingFrac 0.2 and H 0.25 give want = 1.75. In z the centre moves 1.15
            // half-widths back from the seat centre.
            if (b.HeadSeat.Ok && RaceModel.HeadSeatGear)
            {
                HeadSeatStat s = b.HeadSeat;
                HeadRow hr = RaceModel.HeadRowFor(b.RacePrefab);
                Vector3 wc = head.GetColumn(3);
                // hoopAt is where the ring would sit with the current hc. The log reports that
                // position as a fraction of H below the crown before the override replaces it.
                float hoopAt = wc.y + hc.y + 0.28f * ey;
                float want = s.CrownY - RaceModel.RingFrac * s.H;
                if (id.Contains("Circlet")) Jotunn.Logger.LogInfo("headseat ring " + b.RacePrefab + " " + id + ": current " + ((s.CrownY - hoopAt) / s.H).ToString("0.00")
                    + " of H below the crown, now " + RaceModel.RingFrac.ToString("0.00") + "; " + s);
                hc = new Vector3(s.Cx - wc.x, want - wc.y - 0.28f * ey, s.Cz - 1.15f * s.HalfW - wc.z) + hr.Mm / 1000f;
                seatScale = hr.Scale;
            }
            // crow is true only for circlet ids whose race has a row. Later cases test crow to
            // choose row dimensions over measured or estimated ones.
            CircletRow circ = new CircletRow();
            bool crow = false;
            if (id.Contains("Circlet"))
            {
                crow = CircletRowFor(b.RacePrefab, out circ);
                // This record captures the fit and centre before a circlet row overrides them.
                LastCircletInfo = "circlet " + (b.RacePrefab ?? "vanilla") + " " + id + ": fit " + fit + " hc(mm) " + (hc * 1000f).ToString("F0")
                    + " half-sizes(mm) " + (ex * 1000f).ToString("F0") + "/" + (ey * 1000f).ToString("F0") + "/" + (ez * 1000f).ToString("F0")
                    + " k " + k.ToString("0.000") + " headY " + ((Vector3)head.GetColumn(3)).y.ToString("0.000")
                    + (crow ? " ROW " + circ.ToString() : " no row");
                Jotunn.Logger.LogInfo(LastCircletInfo);
                // A row sets hc outright from its millimetre values, so the race-row and head-seat
                // adjustments above are discarded for that circlet.
                if (crow) hc = circ.Mm / 1000f;
                // FrontFitRow may change circ and hc through ref. The text appended next reads the
                // static diagnostics it sets, so it has to follow the call.
                if (crow && !CircletWrap)
                {
                    FrontFitRow(b, head, ref circ, ref hc);
                    LastCircletInfo = LastCircletInfo + " | " + LastProfile + " snout " + SnoutRefused + " | frontfit " + FrontFitApplied
                        + " rowfront " + (FrontFitRowFront * 1000f).ToString("F0") + " forehead " + (FrontFitForehead * 1000f).ToString("F0")
                        + " ringfront " + (FrontFitRingFront * 1000f).ToString("F0") + " rz " + circ.Rz.ToString("F0");
                }
            }

            // The head's section at height y, padded: the circlet row, the measured skull, or the
            // head ellipsoid.
            void WrapHeight(float y, float pad, out Vector3 c, out float rx, out float rz)
            {
                // With a circlet row the section is the row's fixed ellipse at hc's x and z, and
                // pad is not applied. hc is read at call time, since the local function shares the
                // variable.
                if (crow) { c = new Vector3(hc.x, y, hc.z); rx = circ.Rx / 1000f; rz = circ.Rz / 1000f; }
                else if (fit && b.Section(head, y, WrapBand * k, 0.25f * k, out c, out rx, out rz, new Vector3(hc.x, y, hc.z)))
                { rx = rx * seatScale + pad; rz = rz * seatScale + pad; c.y = y; }
                else
                {
                    // Fallback ellipsoid slice: f = sqrt(1 − ((y − hc.y)/ey)²), e.g. y = hc.y +
                    // 0.30·ey gives f ≈ 0.954. The 0.05 floor keeps f at least about 0.22 near or
                    // past the poles, so the ring never collapses to zero.
                    float f = Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((y - hc.y) / ey, 2f)));
                    c = new Vector3(hc.x, y, hc.z); rx = ex * f + pad; rz = ez * f + pad;
                }
            }

            // Helm ids bypass the switch. est is the fitted width relative to the default 90 mm
            // when both fit and HeadCore hold (ex = 0.099 gives 1.1), and k otherwise.
            if (FefArmoryModels.IsHelm(id))
            {
                float est = fit && HeadCore ? ex / 0.090f : k;
                FefArmoryModels.Helm(m, id, hc, ex, ey, ez, est);
                // This mirrors the final Add at the end of the method, because the return skips
                // it.
                d.Add("Head", "head", b.Head() * FefGearTune.Get("head"), m);
                return;
            }

            // The match is on the exact id; any id not listed falls to the steel helm in default.
            switch (id)
            {
                case "HeadbandIntellect":
                {
                    // The headband sits 0.30·ey above the centre. Gold edge wires run 18.5 mm·k
                    // above and below the woven stripe, each 1 mm·k wider so they sit outside it.
                    float base_ = hc.y + 0.30f * ey;
                    WrapHeight(base_, 0.006f * k, out Vector3 bc, out float bxs, out float bzs);
                    GearMat metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    GearMat stripe = new GearMat(new Color(0.16f, 0.22f, 0.55f), 0f, 0.10f, 0f, "weave");
                    m.Torus(bc, Vector3.right * bxs, Vector3.forward * bzs, 0.0045f * k, stripe, sides: 40, rings: 6, tension: 4.6f);
                    m.Torus(bc + Vector3.up * 0.0185f * k, Vector3.right * (bxs + 0.001f * k), Vector3.forward * (bzs + 0.001f * k), 0.0016f * k, metal, sides: 40, rings: 4);
                    m.Torus(bc - Vector3.up * 0.0185f * k, Vector3.right * (bxs + 0.001f * k), Vector3.forward * (bzs + 0.001f * k), 0.0016f * k, metal, sides: 40, rings: 4);
                    // The front plate sits at the +z extreme of the band, 1 mm·k inside it so that
                    // it meets the stripe.
                    Vector3 at = bc + Vector3.forward * (bzs - 0.001f * k);
                    var bs = new System.Collections.Generic.List<Vector2>
                    {
                        new Vector2(0f, 0.016f), new Vector2(0.013f, 0f), new Vector2(0f, -0.012f), new Vector2(-0.013f, 0f)
                    };
                    // The diamond outline is given in metres and scaled by 2.3·k, so with k = 1 it
                    // stands about 37 mm tall and 60 mm wide.
                    m.Plate(GearVecExt.Scale(bs, k * 2.3f), at, Vector3.right, Vector3.up, 0.006f * k, metal, bevel: true);
                    m.Gem(at + Vector3.forward * 0.004f * k, Vector3.forward, 0.017f * k,
                        GearMat.Gem(new Color(0.15f, 0.30f, 0.95f), 0.6f), 8);
                    // s = −1 and s = +1 place two side stones 0.6 rad either side of the front
                    // (π/2). Their normal (cos/bxs, sin/bzs) is the ellipse's gradient, so each
                    // stone faces perpendicular to the band rather than radially.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float a = Mathf.PI * 0.5f + s * 0.6f;
                        Vector3 p = bc + new Vector3(Mathf.Cos(a) * bxs, 0f, Mathf.Sin(a) * bzs);
                        m.Cabochon(p, new Vector3(Mathf.Cos(a) / bxs, 0f, Mathf.Sin(a) / bzs).normalized, 0.009f * k, 0.009f * k, 0.007f * k,
                            GearMat.Gem(new Color(0.40f, 0.60f, 1.00f), 0.30f), 10);
                    }
                    break;
                }
                case "CircletWisdom":
                {
                    GearMat silver = GearMat.Metal_(GearMat.Silver, 0.8f);
                    var pts = new System.Collections.Generic.List<Vector3>();
                    // There are 49 points for j = 0 to 48, and the first and last coincide at
                    // angle 0 and 2π, closing the loop. Index 12 is π/2, the front; 6, 18, 30 and
                    // 42 fall at 45°, 135°, 225° and 315°.
                    for (int j = 0; j <= 48; j++)
                    {
                        float ang = Mathf.PI * 2f * j / 48f;
                        // With a row, the ring is a flat ellipse tilted by the row's pitch about
                        // x.
                        if (crow)
                        {
                            pts.Add(hc + Quaternion.Euler(circ.Pitch, 0f, 0f)
                                * new Vector3(Mathf.Cos(ang) * circ.Rx / 1000f, 0f, Mathf.Sin(ang) * circ.Rz / 1000f));
                            continue;
                        }
                        // Without a row the ring dips at the front. t = max(0, sin ang) is zero
                        // across the back half, so the back stays at 0.42·ey and the front drops
                        // to 0.26·ey at π/2.
                        float t = Mathf.Max(0f, Mathf.Sin(ang));
                        float y = hc.y + 0.42f * ey - t * 0.16f * ey + (CircletWrap ? WrapLiftFor(b.RacePrefab, out string liftSrc) : 0f);
                        WrapHeight(y, 0.005f * k, out Vector3 wc, out float bx, out float bz);
                        pts.Add(new Vector3(wc.x + Mathf.Cos(ang) * bx, y, wc.z + Mathf.Sin(ang) * bz));
                    }
                    // The last point duplicates the first, so it is left out of the average.
                    // Max(1, …) guards the division, and zeroing x keeps the target on the head's
                    // mid-plane.
                    if (!crow && CircletWrap)
                    {
                        Vector3 toward = Vector3.zero;
                        for (int i = 0; i < pts.Count - 1; i++) toward += pts[i];
                        toward /= Mathf.Max(1, pts.Count - 1);
                        toward.x = 0f;
                        WrapPts(b, head, toward, pts);
                        LastCircletInfo = LastCircletInfo + " | " + LastWrap;
                        Jotunn.Logger.LogInfo("circlet " + (b.RacePrefab ?? "vanilla") + " " + LastWrap);
                    }
                    else if (!crow)
                    {
                        FrontFitPts(b, head, pts);
                        LastCircletInfo = LastCircletInfo + " | " + LastProfile + " snout " + SnoutRefused + " | frontfit " + FrontFitApplied + " front " + (FrontFitRowFront * 1000f).ToString("F0")
                            + " forehead " + (FrontFitForehead * 1000f).ToString("F0") + " ringfront " + (FrontFitRingFront * 1000f).ToString("F0");
                    }
                    // With a row, wrapping pulls toward the row centre hc instead of the averaged
                    // point.
                    if (crow && CircletWrap)
                    {
                        WrapPts(b, head, hc, pts);
                        LastCircletInfo = LastCircletInfo + " | " + LastWrap;
                        Jotunn.Logger.LogInfo("circlet " + (b.RacePrefab ?? "vanilla") + " " + LastWrap);
                    }
                    CircletDiag(b, head, hc, pts, "final");
                    // The wire radius is 6 mm·k + 5 mm·k·sin(2πt), so it reaches 11 mm·k at t =
                    // 0.25 and 1 mm·k at t = 0.75.
                    m.Path(pts, t => 0.006f * k + 0.005f * k * Mathf.Sin(2 * Mathf.PI * t), silver, 8);
                    // The pendant hangs from the front point: a stem 12 mm·k long tapering from 7
                    // to 1 mm, then the drop ellipsoid centred 26 mm·k below the ring.
                    Vector3 ap = pts[12];
                    m.Path(new[] { ap, ap + new Vector3(0f, -0.012f * k, 0.002f * k) },
                        t => Mathf.Lerp(0.007f, 0.001f, t) * k, silver, 6, spinClosed: true);
                    Vector3 gem = ap + new Vector3(0f, -0.026f * k, 0.004f * k);
                    m.Ellipsoid(gem, Vector3.right * 0.016f * k, Vector3.up * 0.024f * k, Vector3.forward * 0.011f * k,
                        GearMat.Gem(new Color(0.65f, 0.85f, 1.00f), 0.6f), 14);
                    foreach (int bi in new[] { 6, 18, 30, 42 })
                    {
                        // The four small plates face outward along a horizontal direction measured
                        // from hc.z, and sit 1 mm·k off the ring.
                        Vector3 q = pts[bi]; Vector3 rad = new Vector3(q.x, 0f, q.z - hc.z).normalized;
                        var bs = new System.Collections.Generic.List<Vector2>
                        {
                            new Vector2(0f, 0.018f), new Vector2(0.006f, 0.006f), new Vector2(0f, -0.005f), new Vector2(-0.006f, 0.006f)
                        };
                        m.Plate(GearVecExt.Scale(bs, k * 2f), q + rad * 0.001f * k, Vector3.Cross(Vector3.up, rad), Vector3.up, 0.003f * k, silver);
                    }
                    break;
                }
                case "GogglesNight":
                {
                    // The goggle strap's arc runs from 0.62π to 2.38π (0.38π), leaving a 0.24π gap
                    // centred on the front where the lenses sit. The strap tubes later end at
                    // those same two angles.
                    float base_ = hc.y - 0.04f * ey;
                    WrapHeight(base_, 0.006f * k, out Vector3 bc, out float bxs, out float bzs);
                    m.Torus(bc, Vector3.right * bxs, Vector3.forward * bzs, 0.0045f * k,
                        GearMat.Leather(new Color(0.22f, 0.14f, 0.09f)), 40, 5, Mathf.PI * 0.62f, Mathf.PI * 2.38f, 3.2f);
                    GearMat bronze = GearMat.Metal_(GearMat.Bronze, 0.6f);
                    GearMat lens = new GearMat(new Color(0.06f, 0.07f, 0.10f), 0.3f, 0.97f, FollowCap, null);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // Lenses sit ±0.36·ex to the sides and 0.93·ez forward. When fit, a
                        // forward Reach finds the face; a NaN result keeps the estimate, otherwise
                        // 5 mm·k of clearance is added.
                        Vector3 c = new Vector3(hc.x + s * 0.36f * ex, base_ + 0.002f * k, hc.z + ez * 0.93f);
                        if (fit)
                        {
                            float front = b.Reach(head, new Vector3(c.x, base_, 0f), Vector3.forward, FollowCap * k);
                            if (!float.IsNaN(front)) c.z = front + 0.005f * k;
                        }
                        // (±0.18, 0, 1) turns each lens outward by about 10°.
                        Vector3 fo = new Vector3(s * 0.18f, 0f, 1f).normalized;
                        m.Lathe(c - fo * 0.004f * k, fo, new[] {
                            new Vector2(0.030f * k, 0f), new Vector2(0.029f * k, FollowCap * k), new Vector2(0.026f * k, 0.022f * k)
                        }, bronze, 20);
                        m.Torus(c + fo * 0.018f * k, fo, 0.027f * k, 0.0035f * k, bronze, 24, 6);
                        m.Cabochon(c + fo * WrapBand * k, fo, 0.025f * k, 0.025f * k, 0.008f * k, lens, 18);
                        Vector3 lug = c + new Vector3(s * 0.028f * k, 0f, -0.004f * k);
                        float a2 = s > 0 ? Mathf.PI * 0.38f : Mathf.PI * 0.62f;
                        Vector3 bp = bc + new Vector3(Mathf.Cos(a2) * bxs, 0f, Mathf.Sin(a2) * bzs);
                        m.Tube(lug, bp, 0.005f * k, 0.0045f * k, GearMat.Leather(new Color(0.22f, 0.14f, 0.09f)));
                    }
                    // The bridge depth comes from 0.98·ez, or from the reached face plus 8 mm·k
                    // when the measurement succeeds.
                    float bridgeZ = hc.z + ez * 0.98f;
                    if (fit)
                    {
                        float front = b.Reach(head, new Vector3(hc.x, base_, 0f), Vector3.forward, 0.015f * k);
                        if (!float.IsNaN(front)) bridgeZ = front + 0.008f * k;
                    }
                    m.Tube(new Vector3(hc.x - 0.19f * ex, base_ + 0.004f * k, bridgeZ),
                        new Vector3(hc.x + 0.19f * ex, base_ + 0.004f * k, bridgeZ), 0.004f * k, 0.004f * k, bronze);
                    break;
                }
                case "EyesEagle":
                {
                    float base_ = hc.y - 0.04f * ey;
                    GearMat goldm = GearMat.Metal_(GearMat.Gold, 0.8f);
                    GearMat jade = new GearMat(new Color(0.95f, 0.70f, 0.25f), 0.3f, 0.97f, 0.25f, null);
                    // The loop runs s = −1 first, storing the left lens in hinge. The right pass
                    // then draws the nose bridge from it, so the loop order matters.
                    Vector3 hinge = Vector3.zero;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3 c = new Vector3(hc.x + s * 0.36f * ex, base_, hc.z + ez * 0.95f);
                        if (fit)
                        {
                            float front = b.Reach(head, new Vector3(c.x, base_, 0f), Vector3.forward, FollowCap * k);
                            if (!float.IsNaN(front)) c.z = front + 0.006f * k;
                        }
                        m.Torus(c, Vector3.forward, 0.014f * k, 0.0012f * k, goldm, 20, 4);
                        m.Cabochon(c, Vector3.forward, 0.013f * k, 0.013f * k, 0.002f * k, jade, 14);
                        WrapHeight(base_ + 0.010f * k, 0.004f * k, out Vector3 wc, out float ewx, out float ewz);
                        // Temple arms end just off the sides, at 0.05 rad on the right or π − 0.05
                        // on the left, pulled back by FollowCap·k.
                        float have = s > 0 ? 0.05f : Mathf.PI - 0.05f;
                        Vector3 end = wc + new Vector3(Mathf.Cos(have) * ewx, 0f, Mathf.Sin(have) * ewz - FollowCap * k);
                        m.Path(new[] {
                            c + new Vector3(s * 0.014f * k, 0f, 0f),
                            new Vector3(c.x + s * FollowCap * k, base_ + 0.004f * k, c.z - FollowCap * k),
                            end
                        }, t => Mathf.Lerp(0.008f, 0.004f, t) * k, goldm, 4, spinClosed: true);
                        if (s < 0)
                        {
                            hinge = c;
                        }
                        else
                        {
                            m.Path(new[] {
                                hinge + new Vector3(WrapBand * k, 0.002f * k, 0f),
                                new Vector3(hc.x, base_ + 0.006f * k, (hinge.z + c.z) * 0.5f + 0.004f * k),
                                c + new Vector3(-0.012f * k, 0.002f * k, 0f)
                            }, t => Mathf.Lerp(0.005f, 0.0045f, t) * k, goldm, 4, spinClosed: true);
                        }
                        // Only the right side gets the brow feather, anchored at that arm's end
                        // point.
                        if (s > 0)
                        {
                            var brow = new System.Collections.Generic.List<Vector2>
                            {
                                new Vector2(0f, 0.060f), new Vector2(0.008f, 0.040f), new Vector2(0.007f, 0f),
                                new Vector2(0f, -0.010f), new Vector2(-0.006f, FollowCap)
                            };
                            m.Plate(GearVecExt.Scale(brow, k), end + new Vector3(0.004f * k, FollowCap * k, 0f),
                                Vector3.forward, (Vector3.up + Vector3.back * 0.5f).normalized, 0.0012f * k,
                                new GearMat(new Color(0.45f, 0.32f, 0.20f), 0f, 0.30f, 0f, null));
                        }
                    }
                    break;
                }
                case "HelmTeleportation":
                {
                    GearMat cloth = new GearMat(new Color(0.17f, 0.28f, 0.45f));
                    GearMat brass = GearMat.Metal_(new Color(1f, 0.82f, 0.30f), 0.88f);
                    GearMat gem = GearMat.Shine(new Color(0.45f, 0.75f, 1f), 1.5f);
                    // The brass band sits WrapBand·k below the centre and 11.5% outside the head,
                    // just beyond the cloth cap's 4.5%.
                    Vector3 band = hc + Vector3.down * WrapBand * k;
                    m.Ellipsoid(hc + Vector3.up * 0.004f * k, Vector3.right * ex * 1.045f, Vector3.up * ey,
                        Vector3.forward * ez * 1.045f, cloth, 48, -0.25f, Mathf.PI * 0.5f, 44);
                    m.Torus(band, Vector3.right * ex * 1.115f, Vector3.forward * ez * 1.115f, 0.006f * k, brass, tension: 2.6f);
                    // The three arches have yaws of 30°, 90° and 150°. Each starts inside the band
                    // on one side (9 mm·k in, 12 mm·k down), passes over the top through 15
                    // samples, and ends mirrored on the other side.
                    for (int arch = 0; arch < 3; arch++)
                    {
                        float yaw = arch * Mathf.PI / 3f + Mathf.PI / 6f;
                        var span = new System.Collections.Generic.List<Vector3>();
                        span.Add(hc + new Vector3(-Mathf.Cos(yaw) * (ex * 1.115f - 0.009f * k), -0.012f * k, -Mathf.Sin(yaw) * (ez * 1.115f - 0.009f * k)));
                        for (int j = 0; j <= 14; j++)
                        {
                            float pa = Mathf.PI * j / 14f;
                            float sx = -Mathf.Cos(pa);
                            span.Add(hc + Vector3.up * 0.004f * k
                                + new Vector3(sx * Mathf.Cos(yaw) * ex * 1.05f, Mathf.Sin(pa) * ey * 1.04f, sx * Mathf.Sin(yaw) * ez * 1.05f));
                        }
                        span.Add(hc + new Vector3(Mathf.Cos(yaw) * (ex * 1.115f - 0.009f * k), -0.012f * k, Mathf.Sin(yaw) * (ez * 1.115f - 0.009f * k)));
                        m.Path(span, t => 0.004f * k, brass, 6, spinClosed: true);
                    }
                    m.Ball(hc + Vector3.up * (0.004f * k + ey * 1.03f), 0.0125f * k, brass, 10);
                    // Twelve door slots sit at half-steps (15°, 45°, …). dir is (sin a, 0, cos a),
                    // so the test skips only 75° and 285°, the slots just forward of each side,
                    // leaving ten.
                    for (int j = 0; j < 12; j++)
                    {
                        float a = Mathf.PI * 2f * (j + 0.5f) / 12f;
                        if (Mathf.Abs(Mathf.Sin(a)) > 0.88f && Mathf.Cos(a) > 0f) continue;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        float rise = 0.085f * k;
                        // ring applies the ellipsoid-slice formula at the door height above the
                        // band. n is the matching surface normal, scaled by 1/ex, 1/ey and 1/ez.
                        float ring = 1.045f * Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((rise - 0.016f * k) / ey, 2f)));
                        Vector3 p = band + new Vector3(Mathf.Sin(a) * ex * ring, rise, Mathf.Cos(a) * ez * ring);
                        float lift = (rise - 0.016f * k) / ey;
                        Vector3 n = new Vector3(dir.x * ring / 1.045f / ex, lift / ey, dir.z * ring / 1.045f / ez).normalized;
                        FefPotionModels.HelmDoorF710(m, p, n, k, brass);
                    }
                    for (int s = -1; s <= 1; s += 2)
                    {
                        FefHelmParts.CheekGuard(m, band + new Vector3(s * ex * 1.065f, -0.002f * k, 0f), s, k,
                            new GearMat(new Color(0.30f, 0.26f, 0.22f)), brass,
                            new GearMat(new Color(0.24f, 0.21f, 0.18f)), 0.0022f);
                    }
                    break;
                }
                case "HelmTelepathy":
                {
                    // The ring is at 0.30·ey, scaled 1.06. Arc 0 runs front to back in the y–z
                    // plane and arc 1 side to side in the x–y plane, each a half circle 2% outside
                    // the ring.
                    GearMat metal = GearMat.Metal_(new Color(0.82f, 0.84f, 0.90f), 0.85f);
                    float sc = 1.06f;
                    Vector3 c = hc + Vector3.up * 0.30f * ey;
                    m.Torus(c, Vector3.right * ex * sc, Vector3.forward * ez * sc, 0.006f * k, metal, tension: 2.4f);
                    for (int arc = 0; arc < 2; arc++)
                    {
                        var pts = new System.Collections.Generic.List<Vector3>();
                        for (int j = 0; j <= 16; j++)
                        {
                            float pa = Mathf.PI * j / 16f;
                            Vector3 dir = arc == 0 ? new Vector3(0f, Mathf.Sin(pa), Mathf.Cos(pa)) : new Vector3(Mathf.Cos(pa), Mathf.Sin(pa), 0f);
                            pts.Add(c + new Vector3(dir.x * ex * sc * 1.02f, dir.y * ey * sc * 1.02f, dir.z * ez * sc * 1.02f));
                        }
                        m.Path(pts, t => 0.0015f * k, metal, 6, spinClosed: true);
                    }
                    // The gem sits on the front of the ring, 5 mm·k proud and 4 mm·k up.
                    m.Gem(c + Vector3.forward * (ez * sc + 0.005f * k) + Vector3.up * 0.004f * k, Vector3.forward, 0.009f * k,
                        GearMat.Gem(new Color(0.70f, 0.35f, 1.00f), 1.1f), 10, 0.45f, 0.90f, 0.55f);
                    // Each temple spiral makes 1.5 turns (3π) in the y–z plane, with its radius
                    // shrinking from 16 to 3 mm·k, just outside the ring on that side.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var cheek = new System.Collections.Generic.List<Vector3>();
                        for (int j = 0; j <= 20; j++)
                        {
                            float f = j / 20f;
                            float pa = f * Mathf.PI * 3f;
                            float rr = Mathf.Lerp(0.016f, 0.003f, f) * k;
                            cheek.Add(c + new Vector3(side * (ex * sc + 0.004f * k), WrapBand * k + Mathf.Sin(pa) * rr, Mathf.Cos(pa) * rr));
                        }
                        m.Path(cheek, t => 0.0032f * k, metal, 4, spinClosed: true);
                    }
                    break;
                }
                case "CircletBlasting":
                {
                    // With a row, hc is already at ring height, so no lift is added.
                    float base_ = crow ? hc.y : hc.y + 0.28f * ey;
                    WrapHeight(base_, 0.006f * k, out Vector3 wc, out float bx, out float bz);
                    GearMat bronze = GearMat.Metal_(GearMat.Bronze, 0.7f);
                    m.Torus(wc, Vector3.right * bx, Vector3.forward * bz, 0.0035f * k, bronze, tension: 3.4f);
                    // Nine plates are centred on the front, 0.28 rad apart (±1.12 rad). The middle
                    // one is 50 mm tall and the others 32 mm minus 3 mm per step from the middle,
                    // e.g. rr2 = 0 gives 20 mm.
                    for (int rr2 = 0; rr2 < 9; rr2++)
                    {
                        float sd = Mathf.PI * 0.5f + (rr2 - 4) * 0.28f;
                        Vector3 nd = new Vector3(Mathf.Cos(sd), 0f, Mathf.Sin(sd));
                        Vector3 foot = wc + new Vector3(Mathf.Cos(sd) * bx, 0.002f * k, Mathf.Sin(sd) * bz);
                        float rt = rr2 == 4 ? 0.05f : 0.032f - Mathf.Abs(rr2 - 4) * 0.003f;
                        var bs = new System.Collections.Generic.List<Vector2>
                        {
                            new Vector2(-0.010f, -0.004f), new Vector2(0.010f, -0.004f), new Vector2(0.004f, rt * 0.6f),
                            new Vector2(0f, rt), new Vector2(-0.005f, rt * 0.5f)
                        };
                        m.Plate(GearVecExt.Scale(bs, k), foot, Vector3.Cross(Vector3.up, nd), Vector3.up, 0.0028f * k, bronze);
                    }
                    Vector3 gem = wc + Vector3.forward * (bz + 0.004f * k) + Vector3.up * 0.008f * k;
                    m.Torus(gem + Vector3.back * 0.002f * k, Vector3.right * 0.019f * k, Vector3.up * 0.019f * k,
                        0.0035f * k, bronze, sides: 20, rings: 5);
                    m.Gem(gem, Vector3.forward, 0.017f * k, GearMat.Shine(new Color(1.00f, 0.25f, 0.08f), 1.6f), 10, 0.60f, 0.6f, 0.50f);
                    break;
                }
                case "HatDisguise":
                {
                    GearMat thatch = GearMat.Suede(new Color(0.30f, 0.22f, 0.32f));
                    // The hat's rim is at 0.18·ey. Each lathe profile is radial distance against
                    // height, and squash = hwz/hwx stretches the circle to the head's elliptical
                    // section.
                    float rimY = hc.y + 0.18f * ey;
                    WrapHeight(rimY, 0.006f * k, out Vector3 hrim, out float hwx, out float hwz);
                    // The brim extends 70 mm·k beyond the section, with its edge at
                    // FrontFitLimit·k.
                    m.Lathe(hrim, Vector3.up, new[] {
                        new Vector2(0f, -0.004f * k), new Vector2(hwx + 0.07f * k, -0.004f * k),
                        new Vector2(hwx + FrontFitLimit * k, 0f), new Vector2(hwx + 0.07f * k, 0.004f * k),
                        new Vector2(0f, 0.004f * k)
                    }, thatch, 28, squash: hwz / hwx);
                    m.Lathe(hrim, Vector3.up, new[] {
                        new Vector2(hwx * 1.02f, 0f), new Vector2(hwx * 1.00f, 0.05f * k),
                        new Vector2(hwx * 0.86f, 0.10f * k), new Vector2(hwx * 0.50f, 0.125f * k), new Vector2(0f, 0.12f * k)
                    }, thatch, 24, squash: hwz / hwx);
                    // The leather band sits 3 to 3.5% outside the crown's base, from 6 to 24 mm·k
                    // up.
                    m.Lathe(hrim, Vector3.up, new[] {
                        new Vector2(hwx * 1.035f, 0.006f * k), new Vector2(hwx * 1.030f, 0.024f * k)
                    }, GearMat.Leather(new Color(0.55f, 0.38f, 0.16f)), 24, squash: hwz / hwx);
                    var mline = new System.Collections.Generic.List<Vector2>
                    {
                        new Vector2(0f, 0.11f), new Vector2(WrapBand, 0.07f), new Vector2(0.010f, 0.010f),
                        new Vector2(0f, -0.010f), new Vector2(-0.009f, 0.040f)
                    };
                    // The feather plate stands on the right side (+x) at 0.95 of the rim
                    // half-width, leaning back and slightly outward.
                    m.Plate(GearVecExt.Scale(mline, k), hrim + new Vector3(hwx * 0.95f, 0.04f * k, -0.01f * k),
                        Vector3.forward, (Vector3.up + Vector3.back * 0.6f + Vector3.right * 0.2f).normalized,
                        0.0015f * k, new GearMat(new Color(0.85f, 0.25f, 0.20f), 0f, 0.35f, 0f, null));
                    break;
                }
                default:
                {
                    GearMat steel = GearMat.Metal_(new Color(0.62f, 0.64f, 0.68f), 0.45f);
                    GearMat trim = GearMat.Metal_(GearMat.Gold, 0.65f);
                    // The shell is 10% larger than the head ellipsoid. With no race prefab the
                    // centre is raised by 0.26·ey first, which moves every later part of this helm
                    // with it.
                    float cap = 1.10f;
                    if (b.RacePrefab == null) hc += Vector3.up * 0.26f * ey;
                    m.Ellipsoid(hc + Vector3.down * 0.006f * k, Vector3.right * ex * cap, Vector3.up * ey * cap,
                        Vector3.forward * ez * cap, steel, 22, -0.05f, Mathf.PI * 0.5f, 8);
                    // The leather lining is 4% smaller than the steel shell and built hollow.
                    m.Ellipsoid(hc + Vector3.down * 0.006f * k, Vector3.right * ex * cap * 0.96f, Vector3.up * ey * cap * 0.96f,
                        Vector3.forward * ez * cap * 0.96f, GearMat.Leather(new Color(0.12f, 0.10f, 0.10f)), 18,
                        -0.05f, Mathf.PI * 0.5f, 6, hollow: true);
                    m.Torus(hc + Vector3.down * WrapBand * k, Vector3.right * ex * cap * 0.99f,
                        Vector3.forward * ez * cap * 0.99f, 0.006f * k, steel, tension: 1.4f);
                    Vector3 coif = hc + Vector3.down * 0.010f * k;
                    m.Torus(coif, Vector3.right * ex * cap * 1.02f, Vector3.forward * ez * cap * 1.02f, 0.004f * k, trim, tension: 2.2f);
                    // pa runs from −0.1π to 1.1π with x = 0, so the crest goes from just below the
                    // front (z+), over the top at π/2, to just below the back.
                    var guard = new System.Collections.Generic.List<Vector3>();
                    for (int j = 0; j <= 16; j++)
                    {
                        float pa = -Mathf.PI * 0.1f + Mathf.PI * 1.2f * j / 16f;
                        guard.Add(hc + Vector3.down * 0.006f * k
                            + new Vector3(0f, Mathf.Sin(pa) * ey * cap * 1.03f, Mathf.Cos(pa) * ez * cap * 1.03f));
                    }
                    m.Path(guard, t => 0.002f * k, trim, 6, spinClosed: true);
                    var fbs = new System.Collections.Generic.List<Vector2>
                    {
                        new Vector2(-0.006f, 0f), new Vector2(0.006f, 0f), new Vector2(0.004f, -0.035f),
                        new Vector2(0f, -0.040f), new Vector2(-0.004f, -0.035f)
                    };
                    // The nose plate hangs down 40 mm·k from the coif ring at its front.
                    m.Plate(GearVecExt.Scale(fbs, k), coif + Vector3.forward * (ez * cap * 1.02f + 0.002f * k), Vector3.right, Vector3.up, 0.003f * k, steel, bevel: true);
                    m.Gem(coif + Vector3.forward * (ez * cap * 1.02f + 0.006f * k) + Vector3.up * 0.002f * k,
                        Vector3.forward, FollowCap * k, GearMat.Gem(new Color(1.00f, 0.45f, 0.10f), 1.2f), 10, 0.45f, 0.9f, 0.55f);
                    m.Torus(coif + Vector3.forward * (ez * cap * 1.02f + 0.004f * k) + Vector3.up * 0.002f * k,
                        Vector3.forward, 0.022f * k, 0.0035f * k, trim, 24, 6);
                    // Ten stones sit at π/2 + 2π(jj+1)/11. jj = −1 would be the front, so that
                    // slot is left to the front gem. Even jj are red and odd jj white.
                    for (int jj = 0; jj < 10; jj++)
                    {
                        float a = Mathf.PI * 0.5f + Mathf.PI * 2f * (jj + 1) / 11f;
                        Vector3 no = new Vector3(Mathf.Cos(a) / (ex * cap), 0f, Mathf.Sin(a) / (ez * cap)).normalized;
                        Vector3 p = coif + new Vector3(Mathf.Cos(a) * ex * cap * 1.00f, 0f, Mathf.Sin(a) * ez * cap * 1.00f);
                        GearMat chase = jj % 2 == 0 ? GearMat.Gem(new Color(1.00f, 0.15f, 0.12f), 0.8f)
                            : GearMat.Gem(new Color(0.95f, 0.97f, 1.00f), 0.5f);
                        m.Gem(p, no, 0.011f * k, chase, 6);
                    }
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // Two side gems sit high on the shell, at 0.72 of its width and 0.62 of
                        // its height, each tilted up and outward.
                        Vector3 p = hc + new Vector3(s * ex * cap * 0.72f, ey * cap * 0.62f, ez * 0.10f);
                        m.Gem(p, new Vector3(s * 0.7f, 0.7f, 0.1f), 0.014f * k, GearMat.Gem(new Color(1.00f, 0.6f, 0.15f), 1.0f), 8);
                    }
                    break;
                }
            }
            // The mesh is attached to the head bone's matrix times the tuning transform stored
            // under "head".
            d.Add("Head", "head", b.Head() * FefGearTune.Get("head"), m);
        }
    }
}
