/*
 * Builds six forge weapons (sling, warhammer, halberd, javelin, rapier and glaive) by adding
 * primitive calls such as Loft, Path, Box, Torus, Ball, Ellipsoid, Cabochon and PlateT to the
 * GearMesh passed in. Each builder writes only into that mesh and keeps no state between calls,
 * reading class-level materials and constants such as Iron, DarkSteel, Steel, Brass, PolishedKeel,
 * OathRecurve and LastStandGripZ. Two helpers support them: BladeB turns parallel station arrays
 * into a ring loft, and HelixB returns helix polylines that the javelin and rapier feed to Path
 * for wrapped grips. Coordinates are local, with y along the weapon's length.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Weapon models for the Dverger forge, built with the Swordsmith GearMesh kit (see FefSwordModels).
    /// </summary>
    public static partial class FefArmoryModels
    {
        /// <summary>Helper: build a blade as a loft from y stations</summary>
        private static void BladeB(GearMesh m, float[] ys, float[] w, float[] th, GearMat mat, int seg = 4, float[] zc = null)
        {
            // ys drives the loop, so w, th and a non-null zc must each hold at least ys.Length
            // entries or indexing throws. Thickness goes along x and width along z. Width is
            // clamped to 0.0005 so a zero tip still yields a ring; thickness is not clamped.
            var a = new List<GearMesh.Ring>();
            for (int i = 0; i < ys.Length; i++)
                a.Add(new GearMesh.Ring(new Vector3(0f, ys[i], zc != null ? zc[i] : 0f), Vector3.right * th[i], Vector3.forward * Mathf.Max(0.0005f, w[i])));
            // The material goes through BladeMat first, so callers pass the raw steel. The default
            // is 4 segments.
            m.Loft(a, BladeMat(mat), seg);
        }

        /// <summary>Helper: returns the vertices of a helix polyline around the y axis</summary>
        private static List<Vector3> HelixB(float y0, float y1, float R, float turns, int n, float a0 = 0f)
        {
            // Returns n+1 points, with both ends included, so n must be positive. Example: the
            // javelin's HelixB(-0.075, 0.075, 0.0132, 9, 110) gives 111 points, and each step
            // advances 9·2π/110 radians and 0.15/110 in y.
            var pts = new List<Vector3>();
            for (int i = 0; i <= n; i++)
            {
                float tt = (float)i / n, a = a0 + tt * turns * Mathf.PI * 2f;
                pts.Add(new Vector3(Mathf.Cos(a) * R, Mathf.Lerp(y0, y1, tt), Mathf.Sin(a) * R));
            }
            return pts;
        }

        // ---------- sling ----------
        private static void SlingB(GearMesh m)
        {
            GearMat L = Leather(0.36f, 0.23f, 0.13f), Leaf = Leather(0.2f, 0.12f, 0.08f), S = Leather(0.5f, 0.4f, 0.26f), Ant = Leather(0.33f, 0.25f, 0.16f);
            // 13 evenly spaced points on the y axis from -0.07 to 0.055 form the shared centreline
            // for the twisted cord.
            var base_ = new List<Vector3>();
            for (int i = 0; i <= 12; i++)
                base_.Add(new Vector3(0, Mathf.Lerp(-0.07f, 0.055f, i / 12f), 0));
            // two twisted strands
            for (int s = 0; s < 2; s++)
            {
                var pts = new List<Vector3>();
                for (int i = 0; i < base_.Count; i++)
                {
                    // Each point advances 1.5 rad. The second strand is offset by π, so the two
                    // strands always sit opposite each other around the centreline and read as a
                    // twist.
                    float a = i * 1.5f + s * Mathf.PI;
                    pts.Add(base_[i] + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.0032f);
                }
                m.Path(pts, u => 0.0046f, s == 0 ? S : Ant, 6);
            }
            m.Torus(new Vector3(0, -0.1f, 0), Vector3.forward, 0.032f, 0.0042f, S, 20, 6);
            m.Ball(new Vector3(0, -0.07f, 0), 0.0085f, Ant, 8);
            m.Ball(new Vector3(0, 0.05f, 0), 0.0085f, Ant, 8);
            // Unit diagonals in the xz plane. The pouch, its strips and its rim are laid out along
            // X and Y, so the whole pouch sits turned 45° about y.
            var X = new Vector3(0.7071f, 0, 0.7071f);
            var Y = new Vector3(-0.7071f, 0, 0.7071f);
            var hg = new Vector3(0, 0.056f + 0.376f, 0); // local y: 0.056 + 0.376 = 0.432
            // sg mirrors the leaf strip, strand pair and end ball to each side of the pouch.
            foreach (float sg in new[] { -1f, 1f })
            {
                // leaf strip
                var strip = new List<Vector3>();
                for (int j = 0; j <= 14; j++)
                {
                    float t = j / 14f;
                    // Strip offset: t=0 gives 0.003, t=0.5 gives 0.003+0.045+0.019=0.067, and t=1
                    // gives 0.041, so the cords bow outward and end near the pouch edge.
                    float wv = 0.003f + 0.045f * Mathf.Sin(Mathf.PI * t) + 0.038f * t;
                    strip.Add(new Vector3(0, Mathf.Lerp(0.05f, hg.y, t), 0) + X * (sg * wv));
                }
                for (int s = 0; s < 2; s++)
                {
                    var pts = new List<Vector3>();
                    for (int j = 0; j < strip.Count; j++)
                    {
                        // Central-difference tangent. At j=0 and at the last index the clamped
                        // indices turn it into a one-sided difference, so the ends stay defined.
                        Vector3 T = (strip[Mathf.Min(j + 1, strip.Count - 1)] - strip[Mathf.Max(j - 1, 0)]).normalized;
                        // Strip points lie in the plane spanned by up and X, and Y is
                        // perpendicular to that plane, so Cross(T, Y) never degenerates. P1 and P2
                        // then form a frame around the strip for the twist offset.
                        Vector3 P1 = Vector3.Cross(T, Y).normalized, P2 = Vector3.Cross(T, P1).normalized;
                        float ang = j * 1.6f + s * Mathf.PI;
                        pts.Add(strip[j] + (P1 * Mathf.Cos(ang) + P2 * Mathf.Sin(ang)) * 0.0022f);
                    }
                    m.Path(pts, u => 0.0034f, s == 0 ? S : Ant, 6);
                }
                // At j=14 the strip ends at sg·0.041 along X. The ball sits slightly farther out
                // at 0.044.
                m.Ball(hg + X * (sg * 0.044f), 0.0075f, Leaf, 8);
            }
            // The pouch has semi-axes of 0.048 along X, 0.062 up and 0.009 along Y. The rim and
            // eye rings below are sized against these.
            m.Ellipsoid(hg, X * 0.048f, Vector3.up * 0.062f, Y * 0.009f, L, 14);
            // sinew rim around the pouch
            var ring = new List<Vector3>();
            // 25 points, where i=24 repeats i=0 to close the loop. Radii of 0.046 and 0.06 keep
            // the rim just inside the pouch's 0.048 and 0.062.
            for (int i = 0; i <= 24; i++)
            {
                float tt = 2 * Mathf.PI * i / 24f;
                ring.Add(hg + X * (Mathf.Cos(tt) * 0.046f) + Vector3.up * (Mathf.Sin(tt) * 0.06f));
            }
            m.Path(ring, u => 0.0032f, Leaf, 5, false, 1f);
            // inset grip
            m.Ellipsoid(hg + Y * 0.002f, X * 0.026f, Vector3.up * 0.025f, Y * 0.021f, new GearMat(new Color(0.5f, 0.5f, 0.47f), 0.05f, 0.3f, 0f, null), 10);
            // four eye rings
            foreach (int i2 in new[] { -1, 1 })
                foreach (int j in new[] { -1, 1 })
                    m.Torus(hg + Vector3.up * (i2 * 0.036f) + Y * (j * 0.0072f), Y, 0.006f, 0.0018f, Leaf, 8, 4);
        }

        // ---------- dwarven warhammer ----------
        private static void WarhammerB(GearMesh m)
        {
            GearMat Wd = Wood(0.32f, 0.2f, 0.12f);
            Grip(m, -0.14f, 0.05f, 0.017f, Leather(0.2f, 0.13f, 0.09f), Iron);
            // OathRecurve serves here as the haft's start height and again below as the head box's
            // x size, so changing it moves both.
            m.Tube(new Vector3(0, OathRecurve, 0), new Vector3(0, 0.53f, 0), 0.017f, 0.015f, Wd, 10);
            var hb = new Vector3(0, 0.5f, 0);
            // head block and forward striking face
            m.Box(hb, new Vector3(OathRecurve, 0.085f, 0.046f), DarkSteel);
            // Six rings step forward along z. The radius jumps from 0.0175 to 0.0285 between z
            // 0.077 and 0.086, giving the striking face a raised lip before it tapers to 0.0235.
            var panga = new List<GearMesh.Ring>();
            float[] zz = { 0.02f, 0.06f, 0.077f, 0.086f, 0.106f, 0.1145f };
            float[] rr = { 0.0155f, 0.0165f, 0.0175f, 0.0285f, 0.0285f, 0.0235f };
            for (int i = 0; i < zz.Length; i++)
                panga.Add(new GearMesh.Ring(hb + Vector3.forward * zz[i], Vector3.right * rr[i] * 1.414f, Vector3.up * rr[i] * 1.414f));
            m.Loft(panga, ForgedSteel, 4, true, true, Mathf.PI / 4f);
            // claw: rearward, curving down and tapering
            var claw = new List<GearMesh.Ring>();
            for (int i = 0; i <= 10; i++)
            {
                float t = i / 10f;
                // The centre runs from hb at t=0 to hb + (0, -0.02, -0.121) at t=1, dropping
                // quadratically as it goes back.
                Vector3 C = hb + new Vector3(0, -0.02f * t * t, -0.016f - 0.105f * t);
                // This is the derivative of the centre path (0, -0.04t, -0.105), so each ring
                // faces along the curve.
                Vector3 tgn = new Vector3(0, -0.04f * t, -0.105f).normalized;
                // Rotating the tangent by 90° in the yz plane keeps Yl perpendicular to it. At t=0
                // the tangent is (0,0,-1) and Yl is straight up.
                Vector3 Yl = new Vector3(0, -tgn.z, tgn.y);
                claw.Add(new GearMesh.Ring(C, Vector3.right * Mathf.Lerp(0.011f, 0.0015f, Mathf.Pow(t, 0.8f)), Yl * Mathf.Lerp(0.017f, 0.002f, Mathf.Pow(t, 0.9f))));
            }
            m.Loft(claw, ForgedSteel, 4, true, true, 0f);
            // 0.0425 is half the 0.085 height given to the head box, which places the top spike at
            // that face.
            SpikeB(m, hb + Vector3.up * 0.0425f, Vector3.up, 0.03f, 0.012f, 0.012f, ForgedSteel, 0.008f, true);
            foreach (int sd in new[] { -1, 1 })
            {
                // Langets sit at x ±0.0165, against a haft of radius 0.015 to 0.017. The rivets
                // below sit slightly farther out at 0.019 and 0.02.
                m.Box(new Vector3(sd * 0.0165f, 0.405f, 0), new Vector3(0.005f, 0.115f, 0.018f), DarkSteel);
                foreach (float rv in new[] { 0.37f, 0.42f })
                    m.Cabochon(new Vector3(sd * 0.019f, rv, 0), Vector3.right * sd, 0.004f, 0.004f, 0.0025f, Brass, 8);
                m.Cabochon(new Vector3(sd * 0.02f, 0.5f, 0), Vector3.right * sd, 0.007f, 0.007f, 0.004f, Brass, 8);
            }
            m.Torus(new Vector3(0, 0.455f, 0), Vector3.up, 0.0175f, 0.005f, Iron, 14);
        }

        // ---------- guardian's halberd ----------
        private static void HalberdB(GearMesh m)
        {
            Pole(m, -0.55f, 1.55f, 0.021f, Wood(0.3f, 0.2f, 0.12f));
            var hb = new Vector3(0, 1.5f, 0);
            var Steel2 = new GearMat(new Color(0.34f, 0.37f, 0.41f), 0.6f, 0.4f, 0f, null);
            // socket cone y=1.4→1.625, r 0.025→0.018, 8-sided
            var cone = new List<GearMesh.Ring>();
            float[] cz = { 1.4f, 1.45f, 1.6f, 1.625f };
            float[] cr = { 0.025f, 0.024f, 0.022f, 0.018f };
            for (int i = 0; i < cz.Length; i++)
                cone.Add(new GearMesh.Ring(new Vector3(0, cz[i], 0), Vector3.right * cr[i], Vector3.forward * cr[i]));
            m.Loft(cone, DarkSteel, 8, true, true, Mathf.PI / 8f);
            m.Torus(new Vector3(0, 1.405f, 0), Vector3.up, 0.025f, 0.006f, DarkSteel, 16);
            foreach (int sd in new[] { -1, 1 })
            {
                m.Box(new Vector3(sd * (0.018f + 0.0025f), 1.29f, 0), new Vector3(0.006f, 0.24f, 0.016f), DarkSteel);
                foreach (float rv in new[] { 1.20f, 1.33f })
                    m.Cabochon(new Vector3(sd * (0.018f + 0.0055f), rv, 0), Vector3.right * sd, 0.0045f, 0.0045f, 0.003f, Brass, 8);
            }
            // spear point: y 1.6→1.88
            float[] bz = { 1.6f, 1.64f, 1.7f, 1.8f, 1.88f };
            float[] bH = { 0.012f, 0.019f, 0.017f, 0.009f, 0.0005f }, bT = { 0.009f, 0.008f, 0.006f, 0.004f, 0.0006f };
            BladeB(m, bz, bH, bT, Steel2);
            // crescent axe blade profile
            var P = new List<Vector2> {
                new Vector2(0.015f,-0.075f), new Vector2(0.06f,-0.09f), new Vector2(0.115f,-0.12f), new Vector2(0.165f,-0.15f),
                new Vector2(0.185f,-0.1f), new Vector2(0.192f,-0.03f), new Vector2(0.196f,0.03f), new Vector2(0.192f,0.09f),
                new Vector2(0.178f,0.135f), new Vector2(0.125f,0.112f), new Vector2(0.07f,0.095f), new Vector2(0.015f,0.085f)
            };
            // Thickness tapers from 0.016 at profile x=0.015 to 0.0022 at x≥0.185. For example,
            // x=0.1 gives a ratio of 0.5 and a thickness of 0.0091.
            m.PlateT(P, hb, Vector3.forward, Vector3.up, p => Mathf.Lerp(0.016f, 0.0022f, Mathf.Clamp01((p.x - 0.015f) / 0.17f)), Steel2);
            var etch = new List<Vector3>();
            // Points 3 to 8 are the outer edge from (0.165,-0.15) to (0.178,0.135). Mapping x to z
            // and y to height matches the forward/up axes given to PlateT, and pulling each point
            // back 0.003 keeps the line on the edge.
            for (int i = 3; i <= 8; i++)
                etch.Add(hb + new Vector3(0, P[i].y, P[i].x - 0.003f));
            m.Path(etch, u => 0.0034f, PolishedKeel, 5, true, 1f);
            // dark tapered bead and rivets on each face
            foreach (int side in new[] { -1, 1 })
            {
                var beads = new List<Vector3>();
                for (int i = 0; i <= 6; i++)
                {
                    float zc = Mathf.Lerp(0.02f, 0.15f, i / 6f);
                    // HalfAxe repeats the PlateT thickness lambda, so beads sit 0.0004 above each
                    // face. If the lambda changes, HalfAxe must change too, or the beads float or
                    // sink. For example, zc=0.02 gives a half-thickness of about 0.0156.
                    beads.Add(hb + new Vector3(side * (HalfAxe(zc) + 0.0004f), 0.004f * Mathf.Sin(i / 6f * Mathf.PI), zc));
                }
                // The bead radius shrinks from 0.0042 to 0.00168 along the path.
                m.Path(beads, u => 0.0042f * (1f - 0.6f * u), DarkSteel, 6, true, 0.6f);
                foreach (var pv in new[] { new Vector2(0.115f, 0.05f), new Vector2(0.115f, -0.05f), new Vector2(0.14f, 0f) })
                    m.Cabochon(hb + new Vector3(side * (HalfAxe(pv.x) - 0.001f), pv.y, pv.x), Vector3.right * side, 0.0085f, 0.0085f, 0.0022f, new GearMat(new Color(0.12f, 0.12f, 0.13f), 0.2f, 0.2f, 0f, null), 10);
                float HalfAxe(float a) { return Mathf.Lerp(0.016f, 0.0022f, Mathf.Clamp01((a - 0.015f) / 0.17f)); }
            }
            // socket block + reverse spike (back)
            m.Box(hb + new Vector3(0, 0.005f, 0.03f), new Vector3(0.02f, 0.16f, 0.024f), DarkSteel);
            var spike = new List<GearMesh.Ring>();
            for (int i = 0; i <= 10; i++)
            {
                float t = i / 10f;
                // The centre rises slightly, then drops cubically. At t=1 it reaches y offset
                // 0.03+0.03-0.075=-0.015 and z -0.196.
                Vector3 C = hb + new Vector3(0, 0.03f + 0.03f * t - 0.075f * t * t * t, -0.016f - 0.18f * t);
                // This is the derivative of the centre (0, 0.03-0.225t², -0.18). The perpendicular
                // Yl below follows the same rule as the warhammer claw.
                Vector3 tg = new Vector3(0, 0.03f - 0.225f * t * t, -0.18f).normalized;
                Vector3 Yl = new Vector3(0, -tg.z, tg.y);
                spike.Add(new GearMesh.Ring(C, Vector3.right * Mathf.Lerp(0.011f, 0.0015f, t), Yl * Mathf.Lerp(0.024f, 0.002f, Mathf.Pow(t, 0.8f))));
            }
            m.Loft(spike, DarkSteel, 4, true, true, 0f);
        }

        // ---------- javelin ----------
        private static void JavelinB(GearMesh m)
        {
            m.Tube(new Vector3(0, -0.5f, 0), new Vector3(0, 0.5f + 0.36f, 0), 0.012f, 0.0105f, Wood(0.5f, 0.38f, 0.22f), 10);
            // An iron sleeve and rounded ellipsoid cap the butt, slightly wider than the shaft's
            // 0.012 radius.
            m.Tube(new Vector3(0, -0.505f, 0), new Vector3(0, -0.44f, 0), 0.0135f, 0.0128f, Iron, 10);
            m.Ellipsoid(new Vector3(0, -0.505f, 0), Vector3.right * 0.0135f, Vector3.up * 0.015f, Vector3.forward * 0.0135f, Iron, 10);
            // socket 0.79-0.87
            var sock = new List<GearMesh.Ring>();
            float[] sz = { 0.79f, 0.83f, 0.87f }; float[] sr = { 0.0122f, 0.0132f, 0.0128f };
            for (int i = 0; i < sz.Length; i++)
                sock.Add(new GearMesh.Ring(new Vector3(0, sz[i], 0), Vector3.right * sr[i], Vector3.forward * sr[i]));
            m.Loft(sock, Iron, 8, true, true, 0f);
            m.Torus(new Vector3(0, 0.795f, 0), Vector3.up, 0.0125f, 0.003f, DarkSteel, 12, 4);
            // wide leaf blade turned 45°: y 0.855→1.10
            var d = new Vector3(0.7071f, 0f, 0.7071f); var e = new Vector3(0.7071f, 0f, -0.7071f);
            var blade = new List<GearMesh.Ring>();
            // lz holds normalized stations mapped to y = 0.855 + 0.245·lz, so the blade runs from
            // 0.855 to 1.1 and overlaps the socket, which ends at 0.87.
            float[] lz = { 0, .06f, .18f, .32f, .48f, .66f, .84f, 1f }, bw = { .009f, .017f, .031f, .037f, .034f, .024f, .012f, .0005f }, th = { .009f, .0085f, .0075f, .0065f, .0055f, .0042f, .0028f, .0005f };
            for (int i = 0; i < lz.Length; i++)
                blade.Add(new GearMesh.Ring(new Vector3(0, 0.855f + 0.245f * lz[i], 0), d * bw[i], e * th[i]));
            m.Loft(blade, BladeMat(Steel), 4);
            // leather-wrapped grip with ferrules
            var gwd = Leather(0.24f, 0.15f, 0.1f); var gw = Leather(0.13f, 0.08f, 0.06f);
            m.Tube(new Vector3(0, -0.085f, 0), new Vector3(0, 0.085f, 0), 0.0128f, 0.0126f, gwd, 10);
            // A helix radius of 0.0132 keeps the wrap just outside the 0.0128 grip tube. The
            // ferrules at ±0.086 cover its ends at ±0.075.
            m.Path(HelixB(-0.075f, 0.075f, 0.0132f, 9, 110), u => 0.0021f, gw, 5);
            foreach (float yv in new[] { -0.086f, 0.086f })
                m.Torus(new Vector3(0, yv, 0), Vector3.up, 0.0133f, 0.0032f, gw, 12, 4);
            // hanging loop
            var eye = new List<Vector3>();
            // As a sweeps from 0 to π, the loop runs from (0.008, 0.035) out to x 0.053 and back
            // to (0.008, -0.035), sagging 0.02 in y at its widest point.
            for (int i = 0; i <= 12; i++) { float a = Mathf.PI * i / 12; eye.Add(new Vector3(0.008f + 0.045f * Mathf.Sin(a), 0.035f * Mathf.Cos(a) - 0.02f * Mathf.Sin(a), 0.006f)); }
            m.Path(eye, u => 0.0026f, gwd, 5);
        }

        // ---------- bounty rapier ----------
        private static void RapierB(GearMesh m)
        {
            GripB(m, -0.11f, 0.03f, 0.013f, Leather(0.15f, 0.1f, 0.08f));
            // two helical wire ribs along the grip
            for (int l = 0; l < 2; l++)
                m.Path(HelixB(-0.105f, 0.025f, 0.0137f, 7, 90, l * Mathf.PI), u => 0.0012f, Steel, 4);
            // ball pommel
            m.Ellipsoid(new Vector3(0, -0.123f, 0), Vector3.right * 0.017f, Vector3.up * 0.022f, Vector3.forward * 0.017f, Steel, 12);
            m.Ball(new Vector3(0, -0.143f, 0), 0.0055f, Steel, 8);
            m.Box(new Vector3(0, 0.035f, 0), new Vector3(0.016f, 0.02f, 0.03f), Steel);
            // cross arms with ball tips
            var arm = new List<Vector3>();
            // t runs from -1 to 1, so the arm spans z ±0.105, and the cubic term lifts one tip and
            // lowers the other by 0.022.
            for (int i = 0; i <= 12; i++) { float t = -1 + 2f * i / 12; arm.Add(new Vector3(0, 0.035f + 0.022f * t * t * t, 0.105f * t)); }
            // Assuming u spans the path, the radius is 0.006 mid-arm and 0.0045 at the tips.
            m.Path(arm, u => 0.006f - 0.0015f * Mathf.Abs(2 * u - 1), Steel, 6);
            // arm[12] is the final point because the loop makes 13 points, so these balls cap both
            // tips.
            m.Ball(arm[0], 0.009f, Steel, 8);
            m.Ball(arm[12], 0.009f, Steel, 8);
            // knuckle bow from guard to pommel
            var hilt = new List<Vector3>();
            // The bow descends from the guard at y 0.035 to the pommel at -0.112. The sine term
            // pushes it forward to z 0.0635 halfway down.
            for (int i = 0; i <= 12; i++) { float t = i / 12f; hilt.Add(new Vector3(0, Mathf.Lerp(0.035f, -0.112f, t), Mathf.Lerp(0.025f, 0.012f, t) + 0.045f * Mathf.Sin(Mathf.PI * t))); }
            m.Path(hilt, u => 0.0045f, Steel, 6);
            m.Lathe(new Vector3(0, 0.035f, 0), Vector3.up, new[] { new Vector2(0.012f, 0), new Vector2(0.035f, 0.012f), new Vector2(0.04f, 0.016f) }, Steel, 18, 1f, 1f);
            // side rings
            foreach (int sd in new[] { -1, 1 })
                m.Torus(new Vector3(0, 0.062f, sd * 0.014f), Vector3.right, 0.013f, 0.003f, Steel, 14, 4);
            // ricasso block
            m.Box(new Vector3(0, 0.07f, 0), new Vector3(0.007f, 0.05f, 0.018f), Steel);
            // tapered rapier blade
            BladeB(m, new float[] { .09f, .3f, .6f, .85f, .95f, 1f }, new[] { 0.0095f, 0.0085f, 0.007f, 0.0055f, 0.0035f, 0.0004f }, new[] { 0.0036f, 0.0032f, 0.0027f, 0.0022f, 0.0016f, 0.0004f }, Steel);
        }

        // ---------- glaive ----------
        private static void GlaiveB(GearMesh m)
        {
            Pole(m, -0.55f, 1.45f, 0.020f, Wood(0.35f, 0.24f, 0.14f));
            // blade profile: convex outer edge, concave back, recurved point
            var P = new List<Vector2> {
                new Vector2(-0.032f,0),new Vector2(0.048f,0),new Vector2(0.075f,0.16f),new Vector2(0.1f,0.34f),new Vector2(0.098f,0.50f),
                new Vector2(0.075f,0.62f),new Vector2(0.020f,0.71f),new Vector2(-0.070f,0.740f),
                new Vector2(-0.045f,0.650f),new Vector2(-0.031f,0.50f),new Vector2(-0.030f,0.30f),new Vector2(-0.032f,0.1f)
            };
            var Steel3 = new GearMat(new Color(0.26f, 0.29f, 0.34f), 0.6f, 0.4f, 0f, null);
            m.PlateT(P, new Vector3(0, 1.5f, 0), Vector3.forward, Vector3.up,
                p => Mathf.Lerp(0.0055f, 0.0008f, Mathf.Clamp01((p.x + 0.035f) / 0.14f)), Steel3);
            // back spine
            m.Path(new[] { new Vector3(-0.030f, 1.52f, 0), new Vector3(-0.030f, 1.8f, 0), new Vector3(-0.033f, 2.05f, 0), new Vector3(-0.05f, 2.20f, 0) }, u => 0.0075f * (1 - 0.5f * u), DarkSteel, 6, true, 0.5f);
            // polished edge keel strip
            var keel = new List<Vector3>();
            // Keel points sit just outside the matching profile points, for example 0.103 against
            // 0.1 at height 0.34, so the polished strip traces the cutting edge.
            foreach (var pr in new[] { new Vector2(0.050f, 0.02f), new Vector2(0.078f, 0.16f), new Vector2(0.103f, 0.34f), new Vector2(0.100f, 0.50f), new Vector2(0.078f, 0.63f), new Vector2(0.020f, 0.72f), new Vector2(-0.060f, 0.745f) })
                keel.Add(new Vector3(0, 1.5f + pr.y, pr.x));
            m.Path(keel, u => 0.0028f, PolishedKeel, 5);
            // dark ribs on both faces along the back
            foreach (int s in new[] { -1, 1 })
            {
                var rib = new List<Vector3>();
                foreach (var pr in new[] { new Vector2(-0.012f, 0.06f), new Vector2(-0.010f, 0.25f), new Vector2(-0.010f, 0.45f), new Vector2(LastStandGripZ, 0.62f), new Vector2(-0.045f, 0.72f) })
                    rib.Add(new Vector3(s * (Mathf.Lerp(0.0055f, 0.0008f, Mathf.Clamp01((pr.x + 0.035f) / 0.14f)) + 0.0003f), 1.5f + pr.y, pr.x));
                m.Path(rib, u => 0.0026f * (1 - 0.5f * u), DarkSteel, 6, true, 0.5f);
            }
            // back hook spike and socket
            SpikeB(m, new Vector3(0, 1.69f, -0.032f), new Vector3(0, 0.45f, -1f), 0.07f, 0.0055f, 0.014f, DarkSteel, 0.02f, false);
            // The socket tube narrows from 0.030 to 0.024, and its base ring matches the 0.030
            // start radius.
            m.Tube(new Vector3(0, 1.4f, 0), new Vector3(0, 1.56f, 0), 0.030f, 0.024f, DarkSteel, 10);
            m.Torus(new Vector3(0, 1.405f, 0), Vector3.up, 0.030f, 0.005f, Brass, 16);
            // side langets with rivets
            foreach (int s in new[] { -1, 1 })
            {
                m.Box(new Vector3(s * 0.0205f, 1.30f, 0), new Vector3(0.006f, 0.22f, 0.014f), DarkSteel);
                m.Cabochon(new Vector3(s * 0.0235f, 1.25f, 0), Vector3.right * s, 0.004f, 0.004f, 0.0025f, Brass, 6);
                m.Cabochon(new Vector3(s * 0.0285f, 1.46f, 0), Vector3.right * s, 0.005f, 0.005f, 0.003f, Brass, 6);
            }
        }
    }
}
