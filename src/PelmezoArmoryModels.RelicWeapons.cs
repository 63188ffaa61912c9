/*
 * Builds procedural meshes for relic weapons and a tower shield by appending primitive shapes to a
 * GearMesh: tubes, balls, swept paths, lofted rings, plates, tori, cabochons and gems. Each
 * private builder takes the mesh and adds its parts in local space, with most weapons running
 * along +y and blades or heads reaching along +z. The builders share materials and helpers of the
 * partial class such as Grip, Leather, Wood and ShieldPlate. LaneF13bOld is the public entry: it
 * makes an empty mesh, picks a builder by id string and returns the mesh. BladeMat, GripB and
 * SpikeB are small reusable helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        // ---- Lane B relics ----
        private static void Sickle(GearMesh m) {
            m.Tube(new Vector3(0, -0.1f, 0), new Vector3(0, 0.16f, 0), 0.015f, 0.013f, Haft, 10, true);
            m.Ball(new Vector3(0, -0.105f, 0), 0.018f, Iron);
            m.Tube(new Vector3(0, 0.15f, 0), new Vector3(0, 0.19f, 0), 0.018f, 0.018f, Iron, 8, true);
            var pts = new List<Vector3>();
            // Traces part of a circle of radius 0.14 centred at y 0.19, z 0.14. It starts at t =
            // 0, at (y 0.19, z 0), the top of the ferrule, and ends at t = 0.65π, at about (y
            // 0.315, z 0.204), so the blade climbs and curls forward.
            for (int i = 0; i <= 14; i++) { float t = Mathf.PI * 0.65f * i / 14f; pts.Add(new Vector3(0, 0.19f + Mathf.Sin(t) * 0.14f, 0.14f - Mathf.Cos(t) * 0.14f)); }
            // Thickness falls linearly along the arc, from 0.013 at the heel (u = 0) to 0.00365 at
            // the tip (u = 1).
            m.Path(pts, u => 0.011f * (1f - u * 0.85f) + 0.002f, Steel, 6, true, 2.4f);
        }
        private static void WarPick(GearMesh m) {
            Grip(m, -0.14f, 0.10f, 0.018f, Leather(0.2f, 0.13f, 0.09f), Iron);
            m.Tube(new Vector3(0, 0.10f, 0), new Vector3(0, 0.50f, 0), 0.018f, 0.016f, Haft, 10, true);
            var h = new Vector3(0, 0.50f, 0);
            m.Tube(h - Vector3.up * OathRecurve, h + Vector3.up * OathRecurve, 0.026f, 0.026f, DarkSteel, 10, true);
            var beak = new List<Vector3>();
            // The beak reaches from z 0.02 to 0.19 and drops by 0.07·t², so it droops more toward
            // the tip.
            for (int i = 0; i <= 10; i++) { float t = i / 10f; beak.Add(h + new Vector3(0, -0.07f * t * t, 0.02f + 0.17f * t)); }
            // Radius goes from 0.022 at the head to 0.0036 at the point.
            m.Path(beak, u => 0.02f * (1f - u * 0.92f) + 0.002f, Steel, 8, true);
            // The box sits on the side opposite the beak, at −z, as a counterweight claw.
            m.Box(h + new Vector3(0, 0, -0.045f), new Vector3(0.035f, 0.045f, 0.045f), Steel); // pick claw
        }
        private static void LightHammer(GearMesh m) {
            Grip(m, -0.10f, 0.06f, 0.017f, Leather(0.28f, 0.17f, 0.1f), Iron);
            m.Tube(new Vector3(0, 0.06f, 0), new Vector3(0, 0.34f, 0), 0.017f, 0.0155f, Haft, 10, true);
            var h = new Vector3(0, 0.34f, 0);
            var rings = new List<GearMesh.Ring>();
            // The z stations are laid out symmetrically about the eye, giving a double-ended head
            // that runs along z.
            float[] zs = { -0.085f, -0.070f, -0.040f, 0f, OathRecurve, 0.070f, 0.085f }, rs = { 0.034f, OathRecurve, 0.030f, 0.028f, 0.030f, OathRecurve, 0.034f };
            // The vertical half-axis is 1.05 times the horizontal one, so each section is slightly
            // taller than it is wide.
            for (int i = 0; i < zs.Length; i++) rings.Add(new GearMesh.Ring(h + Vector3.forward * zs[i], Vector3.right * rs[i], Vector3.up * rs[i] * 1.05f, 0f));
            m.Loft(rings, Steel, 8, true, true);
            m.Torus(h, Vector3.up, 0.030f, 0.008f, DarkSteel, 16, 6); // eye
            // Sleeve around the eye, reaching a little below the head and 0.06 above it.
            m.Tube(h - Vector3.up * 0.015f, h + Vector3.up * 0.06f, 0.021f, 0.021f, DarkSteel, 8, true);
        }
        private static void Javelin(GearMesh m) {
            m.Tube(new Vector3(0, -0.5f, 0), new Vector3(0, 0.85f, 0), 0.012f, 0.0105f, Wood(0.5f, 0.38f, 0.22f), 10, true);
            // Grip wrap at the balance point, slightly wider than the shaft so it stands proud.
            m.Tube(new Vector3(0, -0.07f, 0), new Vector3(0, 0.07f, 0), 0.0135f, 0.0135f, Leather(0.22f, 0.14f, 0.1f), 10, true);
            m.Tube(new Vector3(0, 0.83f, 0), new Vector3(0, 0.88f, 0), 0.015f, 0.015f, Iron, 8, true);
            var outline = new List<Vector2>{ new Vector2(0,0), new Vector2(0.026f, 0.05f), new Vector2(0.030f, 0.10f), new Vector2(0.016f, 0.17f), new Vector2(0, 0.22f), new Vector2(-0.016f, 0.17f), new Vector2(-0.030f, 0.10f), new Vector2(-0.026f, 0.05f) };
            // The outline's x maps to forward and its y to up, so the leaf is 0.06 wide and 0.22
            // long, starting at the socket top.
            m.Plate(outline, new Vector3(0, 0.88f, 0), Vector3.forward, Vector3.up, 0.011f, Steel, true); // leaf point
            // A thin tapered rod through the leaf acts as a midrib.
            m.Tube(new Vector3(0, 0.88f, 0), new Vector3(0, 1.06f, 0), 0.007f, 0.002f, DarkSteel, 6, true);
            m.Ball(new Vector3(0, -0.505f, 0), 0.015f, Iron);
            // Six bindings at 0.026 spacing, from y −0.08 to −0.08 + 5·0.026 = 0.05.
            for (int i = 0; i < 6; i++) m.Torus(new Vector3(0, -0.08f + i * 0.026f, 0), Vector3.up, 0.0135f, 0.0028f, Leather(0.15f, 0.09f, 0.06f), 12, 4);
        }
        private static void Sling(GearMesh m) {
            var cord = Leather(0.34f, 0.22f, 0.12f);
            m.Tube(new Vector3(0, -0.06f, 0), new Vector3(0, 0.05f, 0), 0.013f, 0.011f, Leather(0.2f, 0.12f, 0.08f), 10, true);
            m.Ball(new Vector3(0, -0.065f, 0), 0.016f, Brass);
            // Ring turned on the forward axis, hanging below the handle.
            m.Torus(new Vector3(0, -0.10f, 0), Vector3.forward, 0.032f, 0.0055f, cord, 20, 6); // pouch ring
            for (int i = 0; i < 5; i++) m.Torus(new Vector3(0, -0.045f + i * 0.02f, 0), Vector3.up, 0.0145f, 0.0035f, Leather(0.12f, 0.07f, 0.05f), 12, 4);
            foreach (float s in new[] { -1f, 1f }) {
                var pts = new List<Vector3>();
                // Each cord bows sideways by s·0.055·sin(tπ): it is zero at both ends and reaches
                // 0.055 at mid-length, so the two cords meet at the handle and at the pouch.
                for (int i = 0; i <= 10; i++) { float t = i / 10f; pts.Add(new Vector3(s * 0.055f * Mathf.Sin(t * Mathf.PI), 0.05f + 0.34f * t, 0)); }
                m.Path(pts, u => 0.0065f, cord, 6, true);
            }
            // Pouch cup at the top of the cords, holding the stone ball placed just above its
            // centre.
            m.Cabochon(new Vector3(0, 0.40f, 0), Vector3.up, 0.055f, 0.055f, 0.026f, cord, 14);
            m.Ball(new Vector3(0, 0.405f, 0), 0.025f, new GearMat(new Color(0.5f, 0.5f, 0.48f), 0.05f, 0.35f), 10);
            m.Tube(new Vector3(0, 0.42f, 0), new Vector3(0, 0.50f, 0), 0.0045f, 0.003f, cord, 6, true);
        }
        private static void Dart(GearMesh m) {
            var fl = new GearMat(new Color(0.75f, 0.2f, 0.15f), 0f, 0.15f);
            m.Tube(new Vector3(0,0,0), new Vector3(0,0.2f,0), 0.006f, 0.005f, Wood(0.55f,0.42f,0.25f), 8, true);
            m.Tube(new Vector3(0,0.2f,0), new Vector3(0,0.3f,0), 0.007f, 0.0008f, Steel, 8, true);
            // Two crossed thin boxes form the fletching, spanning y 0 to 0.05.
            m.Box(new Vector3(0,0.025f,0), new Vector3(0.0015f,0.05f,0.036f), fl);
            m.Box(new Vector3(0,0.025f,0), new Vector3(0.036f,0.05f,0.0015f), fl);
        }
        private static void TowerShieldF13(GearMesh m, GearMat face) {
            // Surface depth of the curved face: (x/0.33)² makes a parabola that is deepest at x =
            // 0 and falls to 0.008 at the edges x = ±0.33.
            float Z(float x) { return 0.008f + OathRecurve * (1f - x / 0.33f * (x / 0.33f)); }
            // Half-width of the outline at height y. Below 0.55 it widens from 0.30 at y −0.62 to
            // 0.33. Above 0.55 it narrows to 0.22 at y 0.66 along the chamfer. Example:
            // HalfW(−0.40) = 0.30 + 0.03·(0.22/1.17) ≈ 0.3056.
            float HalfW(float y) { return y > 0.55f ? Mathf.Lerp(0.33f, 0.22f, (y - 0.55f) / 0.11f) : Mathf.Lerp(0.30f, 0.33f, (y + 0.62f) / 1.17f); }
            var outline = new List<Vector2> { new Vector2(-0.30f, -0.62f), new Vector2(0.30f, -0.62f),
                new Vector2(0.33f, 0.55f), new Vector2(0.22f, 0.66f), new Vector2(-0.22f, 0.66f), new Vector2(-0.33f, 0.55f) };
            // The outline points are listed counter-clockwise from the bottom-left corner and
            // match HalfW at each vertex.
            ShieldPlate(m, outline, OathRecurve, face, DarkSteel, Wood(0.3f, 0.2f, 0.12f), 0.03f, -0.006f);
            var strap = new GearMat(new Color(0.27f, 0.27f, 0.29f), 0.6f, 0.35f, 0f, "plate");
            // Two horizontal straps with rivets.
            foreach (float floorY in new[] { -0.40f, 0.36f }) {
                // The strap stops 0.012 inside the edge. At y −0.40, for example, hw ≈ 0.2936.
                float hw = HalfW(floorY) - 0.012f; var pts = new List<Vector3>();
                // Points follow the curved face via Z(x), lifted 0.006 so the strap sits on top of
                // it rather than inside.
                for (int i = 0; i <= 12; i++) { float x = Mathf.Lerp(-hw, hw, i / 12f); pts.Add(new Vector3(x, floorY, Z(x) + 0.006f)); }
                m.Path(pts, u => 0.022f, strap, 6, true, 0.3f);
                // Seven rivets per strap, inset 0.020 from the strap ends and raised above the
                // strap surface.
                for (int j = 0; j <= 6; j++) { float x = Mathf.Lerp(-hw + 0.020f, hw - 0.020f, j / 6f); m.Ball(new Vector3(x, floorY, Z(x) + 0.013f), 0.008f, Steel, 6); }
            }
            var spine = new List<Vector3>();
            // Vertical centre strap using the deepest face depth, Z(0).
            for (int i = 0; i <= 10; i++) { float y = Mathf.Lerp(-0.58f, 0.62f, i / 10f); spine.Add(new Vector3(0, y, Z(0) + 0.006f)); }
            m.Path(spine, u => 0.016f, strap, 6, true, 0.45f);
            // Dark plank seams.
            foreach (float x0 in new[] { -0.22f, -0.11f, 0.11f, 0.22f }) {
                var vpts = new List<Vector3>();
                // Seams sit only 0.002 above the face, so they read as grooves rather than raised
                // bands.
                for (int i = 0; i <= 10; i++) { float y = Mathf.Lerp(-0.56f, 0.60f, i / 10f); vpts.Add(new Vector3(x0, y, Z(x0) + 0.002f)); }
                m.Path(vpts, u => 0.0032f, new GearMat(new Color(0.12f, 0.08f, 0.05f), 0, 0.2f), 5, true, 0.6f);
            }
            // Rivets along both side edges.
            foreach (int side in new[] { -1, 1 }) for (int i = 0; i <= 8; i++) { float y = Mathf.Lerp(-0.50f, 0.50f, i / 8f); float x = side * (HalfW(y) - 0.028f); m.Ball(new Vector3(x, y, Z(x) + 0.008f), 0.0085f, Steel, 6); }
            // Central boss with a ring.
            m.Ellipsoid(new Vector3(0, 0.02f, Z(0) + 0.004f), Vector3.right * 0.075f, Vector3.forward * 0.045f, Vector3.up * 0.075f, Steel, 4);
            // The ring shares the boss centre and a slightly smaller radius than the boss, so it
            // frames the boss.
            m.Torus(new Vector3(0, 0.02f, Z(0) + 0.004f), Vector3.forward, 0.072f, 0.008f, DarkSteel, 16, 5);
            // Corner plates at the bottom.
            foreach (int s in new[] { -1, 1 }) m.Plate(new List<Vector2> { new Vector2(0, 0), new Vector2(0.09f, 0), new Vector2(0, 0.09f) },
                new Vector3(s * 0.29f, -0.61f, Z(0.29f) + 0.004f), -Vector3.right * s, Vector3.up, 0.006f, strap, false);
        }
        private static void HandCrossbowF13(GearMesh m) {
            var wood = Wood(0.36f, 0.22f, 0.12f);
            // The fore-stock: a flat staged loft.
            var prod = new List<GearMesh.Ring>(); float[] py = { -0.02f, 0.03f, 0.10f, 0.17f, 0.24f, 0.29f }, end = { 0.017f, 0.020f, 0.021f, 0.019f, 0.016f, 0.015f }, wid = { 0.024f, 0.028f, 0.030f, 0.025f, 0.020f, 0.019f };
            // Rings are centred at z 0.012 and shift slightly off the stock axis. x is the
            // thickness and z the depth at each station.
            for (int i = 0; i < py.Length; i++) prod.Add(new GearMesh.Ring(new Vector3(0, py[i], 0.012f), Vector3.right * end[i], Vector3.forward * wid[i], 0f));
            m.Loft(prod, wood, 10, true, true);
            // Runs along the underside (+z) for most of the fore-stock length.
            m.Box(new Vector3(0, 0.155f, 0.042f), new Vector3(0.022f, 0.24f, 0.006f), DarkSteel); // underside rib
            m.Box(new Vector3(0, 0.12f, 0.03f), new Vector3(0.046f, 0.05f, 0.03f), Iron); // nut block
            // Short pins that stick out from both sides of the nut block, whose half-width is
            // 0.023.
            m.Path(new[] { new Vector3(0.024f, 0.12f, 0.03f), new Vector3(0.03f, 0.12f, 0.03f) }, u => 0.008f, DarkSteel, 8, true);
            m.Path(new[] { new Vector3(-0.024f, 0.12f, 0.03f), new Vector3(-0.03f, 0.12f, 0.03f) }, u => 0.008f, DarkSteel, 8, true);
            // The stock, widening toward the heel.
            var stock = new List<GearMesh.Ring>(); float[] sy = { 0.04f, 0f, -0.05f, -0.09f, -0.125f, -0.13f }, st = { 0.019f, 0.017f, 0.018f, 0.020f, 0.0215f, 0.0215f }, sw = { 0.027f, 0.022f, 0.024f, 0.030f, 0.037f, 0.037f }, sz = { 0f, -0.002f, -0.008f, -0.014f, -0.02f, -0.02f };
            // The stock descends from y 0.04 to −0.13 while drifting back to z −0.02 and widening
            // toward the heel.
            for (int i = 0; i < sy.Length; i++) stock.Add(new GearMesh.Ring(new Vector3(0, sy[i], sz[i]), Vector3.right * st[i], Vector3.forward * sw[i], 0f));
            m.Loft(stock, wood, 10, true, true);
            // Placed just below the last stock ring at y −0.13 as a butt plate.
            m.Box(new Vector3(0, -0.1325f, -0.02f), new Vector3(0.046f, 0.008f, 0.078f), Iron); // metal heel plate
            // Trigger and trigger guard.
            m.Path(new[] { new Vector3(0, 0.09f, -0.018f), new Vector3(0, 0.075f, -0.035f), new Vector3(0, 0.06f, -0.04f) }, u => 0.004f, Iron, 6, true);
            // A half-circle from t 0 to π: y runs from 0.115 down to 0.035 while z bulges out to
            // −0.055 at mid-arc, forming the guard loop.
            var trig = new List<Vector3>(); for (int i = 0; i <= 10; i++) { float t = Mathf.PI * i / 10f; trig.Add(new Vector3(0, 0.075f + Mathf.Cos(t) * 0.04f, -0.02f - Mathf.Sin(t) * 0.035f)); }
            // Ends are left open.
            m.Path(trig, u => 0.0035f, Iron, 6, false);
            // The steel prod, tapering toward its tips, set on an iron block.
            m.Box(new Vector3(0, 0.300f, 0.016f), new Vector3(0.040f, 0.05f, 0.052f), Iron); // block under the prod
            // The prod is a shallow arc across x ±0.17. Its y is 0.27 at the centre and 0.235 at
            // the tips, where the string attaches.
            var gate = new List<Vector3>(); for (int i = 0; i <= 12; i++) { float t = -1f + 2f * i / 12f; gate.Add(new Vector3(t * 0.17f, 0.27f - 0.035f * t * t, 0.022f)); }
            // The tangent uses one-sided differences at the ends and central differences inside.
            // It is flattened to the x-y plane, and un is its in-plane normal. The factor f is 1
            // at the middle point (i = 6) and 0.55 at the tips, so the tip half-sizes are 0.0058
            // by 0.0096.
            var gr = new List<GearMesh.Ring>(); for (int i = 0; i < gate.Count; i++) { var tan = i == 0 ? gate[1] - gate[0] : (i == gate.Count - 1 ? gate[i] - gate[i - 1] : gate[i + 1] - gate[i - 1]); tan.z = 0; tan.Normalize(); var un = new Vector3(-tan.y, tan.x, 0); float f = 1f - 0.45f * Mathf.Abs(2f * i / (gate.Count - 1) - 1f); gr.Add(new GearMesh.Ring(gate[i], un * (0.0105f * f), Vector3.forward * (0.0175f * f), 0f)); }
            m.Loft(gr, ProdSteel, 10, true, true);
            m.Torus(new Vector3(0, 0.345f, 0.016f), Vector3.right, 0.027f, 0.005f, Iron, 14, 5);
            // The string, from each prod tip back to the nut.
            foreach (var ss in new[] { -1, 1 }) { var the = new List<Vector3>(); for (int i = 0; i <= 6; i++) { float t = i / 6f; the.Add(Vector3.Lerp(new Vector3(ss * 0.17f, 0.235f, 0.022f), new Vector3(0, 0.135f, 0.046f), t)); } m.Path(the, u => 0.0028f, BowString, 5, true); }
            // The loaded bolt lies on the string line, ending at the nut point.
            m.Tube(new Vector3(0, 0.135f, 0.05f), new Vector3(0, 0.30f, 0.05f), 0.004f, 0.004f, BoltWood, 6, true);
            m.Gem(new Vector3(0, 0.305f, 0.05f), Vector3.up, 0.006f, Iron, 4, 1.6f, 0.2f, 0.1f);
        }
        // ---- F13 recasts ----
        private static void HandaxeF13(GearMesh m) {
            var wrap = Leather(0.25f, 0.15f, 0.1f);
            Grip(m, -0.12f, 0.10f, 0.0165f, wrap, Iron);
            m.Tube(new Vector3(0, 0.10f, 0), new Vector3(0, 0.50f, 0), 0.0165f, 0.0148f, Haft, 10, true);
            // The blade outline, thinning toward the edge.
            var blade = new List<Vector2> { new Vector2(-0.028f, 0.405f), new Vector2(0.030f, 0.415f), new Vector2(0.070f, 0.400f), new Vector2(0.110f, 0.370f), new Vector2(0.135f, 0.352f), new Vector2(0.155f, 0.400f), new Vector2(0.165f, 0.460f), new Vector2(0.160f, 0.520f), new Vector2(0.145f, 0.556f), new Vector2(0.090f, 0.532f), new Vector2(0.040f, 0.522f), new Vector2(-0.028f, 0.522f) };
            // Outline x maps to forward, so the blade reaches out along z. Thickness falls from
            // 0.020 at the back (x −0.028) to 0.0022 at x 0.162. For example, x 0.067 gives
            // 0.0111.
            m.PlateT(blade, Vector3.zero, Vector3.forward, Vector3.up, p => Mathf.Lerp(0.020f, 0.0022f, Mathf.Clamp01((p.x + 0.028f) / 0.19f)), Steel);
            // Follows the cutting edge near z 0.158. z peaks at 0.166 mid-way and drops to 0.146
            // at both ends, matching the curved front of the outline.
            var spine = new List<Vector3>(); for (int i = 0; i <= 8; i++) { float t = i / 8f; float y = Mathf.Lerp(0.358f, 0.55f, t); spine.Add(new Vector3(0, y, 0.158f + 0.008f * Mathf.Sin(t * Mathf.PI) - 0.012f * Mathf.Abs(t - 0.5f) * 2f)); }
            m.Path(spine, u => 0.0026f, PolishedKeel, 4, true, 0.6f); // polished edge
            // Socket sleeve and back spur.
            m.Tube(new Vector3(0, 0.395f, 0), new Vector3(0, 0.532f, 0), 0.024f, 0.024f, DarkSteel, 10, true);
            m.Box(new Vector3(0, 0.463f, -0.04f), new Vector3(0.034f, 0.100f, 0.030f), DarkSteel); // back spur
            foreach (int s in new[] { -1, 1 }) m.Box(new Vector3(s * 0.0175f, 0.350f, 0f), new Vector3(0.004f, 0.080f, 0.016f), Iron); // braze plates
            // Wrap over the lower haft, with a radius larger than the haft's 0.0165.
            m.Tube(new Vector3(0, 0.10f, 0), new Vector3(0, 0.20f, 0), 0.0185f, 0.0185f, wrap, 10, true);
            m.Ball(new Vector3(0, 0.535f, 0), 0.016f, DarkSteel); // top cap
        }
        private static void WarPickF13(GearMesh m) {
            Grip(m, -0.14f, 0.10f, 0.018f, Leather(0.2f, 0.13f, 0.09f), Iron); m.Tube(new Vector3(0, 0.10f, 0), new Vector3(0, 0.50f, 0), 0.018f, 0.016f, Haft, 10, true);
            var h = new Vector3(0, 0.50f, 0);
            m.Box(h, new Vector3(0.034f, 0.075f, 0.05f), DarkSteel); // short box head
            // Plates span y 0.365 to 0.465 on each side of the haft top.
            foreach (int s in new[] { -1, 1 }) m.Box(h + new Vector3(s * 0.018f, -0.085f, 0), new Vector3(0.004f, 0.10f, 0.016f), DarkSteel); // cheek plates below the head
            // Rivet heads face outward along ±x, on the cheeks at head height.
            foreach (int s in new[] { -1, 1 }) m.Cabochon(h + new Vector3(s * 0.0175f, 0f, 0f), Vector3.right * s, 0.006f, 0.006f, 0.003f, Brass, 8); // rivets, both cheeks
            // The beak: a flattened, tapering loft.
            var beak = new List<GearMesh.Ring>();
            // The centre line drops by 0.028·t² while reaching 0.2 forward. n is its tangent
            // (derivative of c), and side is n turned a quarter-turn in the y-z plane, so the
            // width stays across the curve. Thickness narrows with t^0.8 and width with t^0.9
            // toward the tip.
            for (int i = 0; i <= 10; i++) { float t = i / 10f; var c = h + new Vector3(0, -0.028f * t * t, 0.024f + 0.200f * t); var n = new Vector3(0, -0.056f * t, 0.200f).normalized; var side = new Vector3(0, n.z, -n.y); float r = Mathf.Lerp(0.013f, 0.0015f, Mathf.Pow(t, 0.80f)); beak.Add(new GearMesh.Ring(c, Vector3.right * r, side * Mathf.Lerp(0.024f, 0.002f, Mathf.Pow(t, 0.9f)))); }
            m.Loft(beak, ForgedSteel, 4, true, true); // flat blade plate
            var claw = new List<GearMesh.Ring>();
            // Stations run backward along −z behind the head. The claw swells again near its end
            // before the cap.
            float[] cz = { -0.024f, -0.045f, -0.060f, -0.066f }, cs = { 0.018f, 0.015f, 0.021f, 0.020f };
            for (int i = 0; i < cz.Length; i++) claw.Add(new GearMesh.Ring(h + Vector3.forward * cz[i], Vector3.right * cs[i], Vector3.up * cs[i], 0f));
            m.Loft(claw, ForgedSteel, 8, true, true, Mathf.PI / 8); // hooked claw at heel
            m.Gem(h + Vector3.up * 0.037f, Vector3.up, 0.013f, DarkSteel, 4, 2.2f, 0.2f, 0.1f); // top spike above short head
        }
        private static void DartF13(GearMesh m) {
            var fl = new GearMat(new Color(0.52f, 0.17f, 0.13f), 0f, 0.1f);
            m.Tube(Vector3.zero, new Vector3(0,0.20f,0), 0.006f, 0.0055f, Wood(0.55f,0.42f,0.25f), 8, true);
            m.Tube(new Vector3(0,0.19f,0), new Vector3(0,0.225f,0), 0.0072f, 0.0068f, Iron, 8, true);
            // Sits just above the collar at the shaft tip.
            m.Gem(new Vector3(0,0.227f,0), Vector3.up, 0.009f, Steel, 4, 8.2f, 0.3f, 0.1f); // diamond point
            // Three vanes at 120 degrees.
            for (int k = 0; k < 3; k++) { float a = k * Mathf.PI * 2f / 3f; var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var vane = new List<Vector2> { new Vector2(0.004f, 0.005f), new Vector2(0.020f, 0f), new Vector2(0.024f, 0.022f), new Vector2(0.012f, 0.070f), new Vector2(0.004f, 0.075f) };
                m.Plate(vane, Vector3.zero, dir, Vector3.up, 0.0012f, fl, false);
            }
            // The two wraps bracket the vanes, which span y 0 to 0.075.
            foreach (float ty in new[] { 0.006f, 0.078f }) m.Torus(new Vector3(0, ty, 0), Vector3.up, 0.0062f, 0.0018f, Leather(0.85f, 0.80f, 0.68f), 10, 4); // binding wraps
            m.Ball(new Vector3(0,-0.002f,0), 0.0065f, Wood(0.4f,0.3f,0.18f), 6);
        }
        public static GearMesh LaneF13bOld(string id) {
            var m = new GearMesh();
            // Matching is exact and case-sensitive. An unmatched id falls through, and an empty
            // mesh is returned.
            switch (id) { case "Sling": Sling(m); break; case "Warhammer": Warhammer(m); break; case "Halberd": Halberd(m); break;
                case "Javelin": Javelin(m); break; case "Rapier": Rapier(m); break; case "Glaive": Glaive(m); break; case "Trident": Trident(m); break;
                case "Greatsword": Greatsword(m); break; case "LightHammer": LightHammer(m); break; case "Scimitar": Scimitar(m); break;
                case "Quarterstaff": Quarterstaff(m); break; case "Shortsword": Shortsword(m); break;
                // The id "Dart" is built by DartF13, not Dart.
                case "Sickle": Sickle(m); break; case "Dart": DartF13(m); break; }
            return m;
        }
        private static GearMat BladeMat(GearMat mat) {
            // Keeps colour and metalness, and raises smoothness by 0.1 up to a cap of 0.7. For
            // example, 0.4 gives 0.5 and 0.65 gives 0.7.
            return new GearMat(mat.C, mat.Metal, Mathf.Min(0.7f, mat.Smooth + 0.1f), 0f, "blade");
        }
        private static void GripB(GearMesh m, float y0, float y1, float r, GearMat wrap) {
            // The grip span is recorded before any geometry is added.
            FefRelicGrip.Record(m, y0, y1, r);
            // Wrapped grip with raised bands.
            m.Tube(new Vector3(0, y0, 0), new Vector3(0, y1, 0), r, r * 0.92f, new GearMat(wrap.C, 0, 0.3f, 0f, "wrap"), 12, true);
            // Bands start 0.012 above y0 and repeat every 0.016 while below y1. For example, y0
            // −0.1 and y1 0.06 give ten bands. A span of 0.012 or less gives none.
            for (float v = y0 + 0.012f; v < y1; v += 0.016f)
            { m.Torus(new Vector3(0, v, 0), Vector3.up, r * 1.02f, r * 0.22f, wrap, 12, 4); }
        }
        /// <summary>Tapering point from b along dir, sunk slightly into the base; optionally square-section.</summary>
        private static void SpikeB(GearMesh m, Vector3 b, Vector3 dir, float len, float rx, float ry, GearMat mat, float sink = 0.006f, bool square = false) {
            // Right is the reference axis unless dir is nearly parallel to it (|dot| ≥ 0.9), in
            // which case forward is used, so the cross products below cannot degenerate.
            dir.Normalize(); Vector3 perp = Mathf.Abs(Vector3.Dot(dir, Vector3.right)) < 0.9f ? Vector3.right : Vector3.forward;
            // Removes the component along dir (Gram–Schmidt), so perp is orthogonal to the spike
            // axis.
            perp = (perp - Vector3.Dot(perp, dir) * dir).normalized;
            Vector3 flat = Vector3.Cross(dir, perp).normalized;
            // About √2. It scales the ring so that a four-sided section turned by π/4 spans about
            // rx and ry across its flats rather than its corners.
            float corner = square ? 1.414f : 1f;
            // The three rings are: the base, pushed sink behind b so it embeds in the part; a
            // shoulder at 30% of the length and 70% width; and a tip at 5% width rather than zero.
            var ring = new List<GearMesh.Ring> { new GearMesh.Ring(b - dir * sink, perp * rx * corner, flat * ry * corner),
                new GearMesh.Ring(b + dir * len * 0.3f, perp * rx * corner * 0.7f, flat * ry * corner * 0.7f),
                new GearMesh.Ring(b + dir * len, perp * rx * corner * 0.05f, flat * ry * corner * 0.05f) };
            m.Loft(ring, mat, 4, true, true, square ? Mathf.PI / 4 : 0f);
        }
    }
}
