/*
 * Tests how FefGearCape fits the cloak cloth, using synthetic GearBody bind poses built from a
 * shoulder half-width, a neck height, a hip height and an arm drop. Each fit step computes
 * RestShape with CapeFit off and on, then compares the two grids, which are read as 13 columns by
 * 16 rows with the top row at indices 0 to 12. Other steps check the CapY clamp, the FitRadius
 * capsule radius, and the RestShape overload that takes a live chest frame. CapeFit is a static
 * switch, so each step that changes it restores the saved value in finally, even when a check
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest492
    {
        /// <summary>Assert.</summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>A walking body: shoulder line, neck, head and hips on the standing spine line.</summary>
        private static GearBody Body(float shoulderHalf, float neckY, float hipsY, float armDrop)
        {
            // Every bone gets a translation-only matrix. Spine2 sits 65% of the way from the hips
            // to the neck, for example 1.00 + 0.65 × 0.52 = 1.338 for the reference body.
            GearBody b = new GearBody();
            void Set(string n, Vector3 v) { b.Bind[n] = Matrix4x4.TRS(v, Quaternion.identity, Vector3.one); }
            Set("Hips", new Vector3(0f, hipsY, 0f));
            Set("Spine2", new Vector3(0f, Mathf.Lerp(hipsY, neckY, 0.65f), 0f));
            Set("Neck", new Vector3(0f, neckY, 0f));
            // The Head rise above the neck scales with neckY: a 1.52 neck puts the Head at 1.62,
            // which is the divisor used for K, and a 1.40 neck puts it at about 1.492.
            Set("Head", new Vector3(0f, neckY + 0.1f * neckY / 1.52f, 0f));
            Set("LeftArm", new Vector3(shoulderHalf, neckY - armDrop, 0f));
            Set("RightArm", new Vector3(-shoulderHalf, neckY - armDrop, 0f));
            b.K = b.P("Head").y / 1.62f;
            return b;
        }

        [FefScope("capefit", "v492", Doc = "cloak cloth: with gearfit capefit on it keeps main's size, its top row lies on the body's own (live) shoulder line below the head, a mismatched live frame moves it with the body; off keeps main's shape")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            CapeSpec spec = FefGearCape.Spec("CloakDisplacement");
            // Each tuple holds a name, the shoulder half-width, neckY, hipsY and the arm drop;
            // broad and narrow push those values to either side of the reference.
            var bodies = new[] { Tuple.Create("ref", 0.18f, 1.52f, 1.00f, 0.06f),
                Tuple.Create("broad", 0.30f, 1.40f, 0.95f, 0.09f), Tuple.Create("narrow", 0.13f, 1.60f, 1.05f, 0.04f) };
            foreach (var bc in bodies)
                yield return Step("capefit: " + bc.Item1 + " keeps main's size, top corners on the shoulder line, top below the head", () =>
                {
                    bool was = FefGearCape.CapeFit;
                    try
                    {
                        GearBody b = Body(bc.Item2, bc.Item3, bc.Item4, bc.Item5);
                        FefGearCape.CapeFit = false;
                        Vector3[] off = FefGearCape.RestShape(spec, b);
                        FefGearCape.CapeFit = true;
                        Vector3[] on = FefGearCape.RestShape(spec, b);
                        // These grid sizes are assumed here to match the spec. The bottom centre
                        // index is 15 × 13 + 6 = 201.
                        int cols = 13, rows = 16;
                        float topOn = on[cols - 1].x - on[0].x;
                        float topOff = off[cols - 1].x - off[0].x;
                        Log("  " + bc.Item1 + ": top width " + topOn.ToString("0.000") + " main " + topOff.ToString("0.000")
                            + " corner y " + on[0].y.ToString("0.000") + " drop " + bc.Item5.ToString("0.000")
                            + "; " + FefGearCape.LastCapeFit);
                        // With fitting off, the top width must equal WTop × K; with it on, the
                        // width must equal the shoulder span, for example 0.60 for the broad body.
                        E(Mathf.Abs(topOff - spec.WTop * b.K) < 1e-4f, bc.Item1 + ": off width " + topOff + " not main's " + (spec.WTop * b.K));
                        E(Mathf.Abs(topOn - 2f * bc.Item2) < 0.004f, bc.Item1 + ": on top width " + topOn + " not the shoulder span " + (2f * bc.Item2));
                        float span = 2f * bc.Item2;
                        // Each top-row point has to stay at or below y 0 and within half the span,
                        // plus a 0.004 margin.
                        for (int c = 0; c < cols; c++)
                            E(on[c].y <= 0.0001f && Mathf.Abs(on[c].x) <= span * 0.5f + 0.004f,
                                bc.Item1 + ": top-row point " + c + " at (" + on[c].x + ", " + on[c].y + ") is above the neck or outside the shoulder span");
                        for (int i = 0; i < on.Length; i++)
                            E(on[i].y <= 0.0001f, bc.Item1 + ": cloth point " + i + " above the neck (y " + on[i].y + ")");
                        // The bottom centre keeps the same y whether fitting is on or off, so
                        // fitting does not change the cloak's length.
                        E(Mathf.Abs(on[(rows - 1) * cols + cols / 2].y - off[(rows - 1) * cols + cols / 2].y) < 0.0001f, bc.Item1 + ": cloak length changed");
                        // the column topping out under the arms: topY is allowed 6% of body height above
                        // the arm-root line, the corners still end at the shoulder line, and the top is
                        // still the highest of the row
                        float fit = -Mathf.Clamp(bc.Item5, 0.03f * b.K, 0.15f * b.K);
                        for (int i = 0; i < on.Length; i++)
                            E(on[i].y <= fit + 0.06f * b.K + 0.0001f, bc.Item1 + ": cloth point " + i + " y " + on[i].y + " above the arm-root line " + fit + " + collar");
                        float drop = Mathf.Clamp(bc.Item5, 0.03f * b.K, 0.15f * b.K);
                        // The corners have to sit at minus the clamped drop, which is -0.06 for
                        // the reference body.
                        E(Mathf.Abs(on[0].y + drop) < 0.004f && Mathf.Abs(on[cols - 1].y + drop) < 0.004f,
                            bc.Item1 + ": top corner y " + on[0].y + " not on the shoulder line " + (-drop));
                        // The centre must rise above the corners but stay below 20% of the head
                        // rise, which is 0.1 × 0.2 = 0.02 for the reference body.
                        E(on[cols / 2].y > on[0].y, bc.Item1 + ": top centre not above the corners");
                        float headRise = b.P("Head").y - b.P("Neck").y;
                        E(on[cols / 2].y < headRise * 0.2f, bc.Item1 + ": top centre " + on[cols / 2].y + " not below the head (" + headRise + " above the neck)");
                    }
                    finally { FefGearCape.CapeFit = was; }
                }, 0.05f);

            yield return Step("capefit: deep shoulders (arm roots 0.14 under the neck) keep the top centre within a collar of the arm-root line", () =>
            {
                bool was = FefGearCape.CapeFit;
                try
                {
                    // The drop of 0.14 lies under the 0.15 × K cap (K is 1 here), so lim = -0.14 +
                    // 0.06 = -0.08.
                    GearBody b = Body(0.20f, 1.52f, 1.00f, 0.14f);
                    FefGearCape.CapeFit = true;
                    Vector3[] on = FefGearCape.RestShape(spec, b);
                    int cols = 13;
                    float lim = -0.14f + 0.06f * b.K;
                    Log("  deep: centre y " + on[cols / 2].y.ToString("0.000") + " limit " + lim.ToString("0.000"));
                    for (int i = 0; i < on.Length; i++)
                        E(on[i].y <= lim + 0.0001f, "deep: cloth point " + i + " y " + on[i].y + " above arm-root line + collar " + lim);
                    // the primitive clamps: never above the arm line plus a collar, however low the head bone is
                    float cap = FefGearCape.CapY(1.30f, 1.62f, 1f, 1f);
                    // The arm line at 1.30 plus a collar of 0.06 gives 1.36, since the head at
                    // 1.62 is well above it; with the head at 1.31, the result has to fall under
                    // 1.29 instead.
                    E(Mathf.Abs(cap - 1.36f) < 1e-4f, "cap " + cap + " not arm line + collar");
                    E(FefGearCape.CapY(1.30f, 1.31f, 1f, 1f) < 1.29f, "cap not under a low head bone");
                }
                finally { FefGearCape.CapeFit = was; }
            }, 0.05f);

            yield return Step("capefit: capsule radius encloses the body's back surface (blade/hip/calf patches), capped, never thinner", () =>
            {
                // a back column: a ring of radius 0.2 around the axis, stacked from the bottom up
                var pts = new List<Vector3>();
                // There are 20 rings of 24 points, 480 in all, with y running from 0.01 to 0.39.
                // The -cos term places j = 0 at z = -0.2, along Vector3.back.
                for (int i = 0; i < 20; i++)
                    for (int j = 0; j < 24; j++)
                    {
                        float a = j / 24f * 6.2832f;
                        pts.Add(new Vector3(Mathf.Sin(a) * 0.2f, 0.02f * i + 0.01f, -Mathf.Cos(a) * 0.2f));
                    }
                int n;
                float r = FefGearCape.FitRadius(pts.ToArray(), Vector3.zero, new Vector3(0f, 0.4f, 0f), Vector3.back,
                    0.13f, 1f, out n);
                Log("  fitted " + r.ToString("0.000") + " from " + n + " points");
                // Starting from 0.13, the fitted radius has to grow to at least the 0.2 surface
                // but stay at or below 0.2341.
                E(r >= 0.2f && r <= 0.2341f,
                    "radius " + r + " does not enclose the 0.2 back surface within 1.8x");
                // A starting radius of 0.30, larger than the surface, must not be reduced.
                E(FefGearCape.FitRadius(pts.ToArray(), Vector3.zero, new Vector3(0f, 0.4f, 0f), Vector3.back, 0.30f, 1f, out n) >= 0.29999f, "radius shrank");
                // With no points, the starting radius has to come back exactly as given.
                E(FefGearCape.FitRadius(new Vector3[0], Vector3.zero, Vector3.up, Vector3.back, 0.13f, 1f, out n) == 0.13f, "no surface must keep the radius");
            }, 0.05f);

            yield return Step("capefit: live chest frame (shoulders dropped 0.2 from the bind pose) puts the top row on the LIVE shoulder line", () =>
            {
                bool was = FefGearCape.CapeFit;
                try
                {
                    GearBody b = Body(0.18f, 1.52f, 1.00f, 0.06f);
                    FefGearCape.CapeFit = true;
                    // the chest frame sits 0.2 under the bind pose; measured in cloth space the
                    // corners must still land on the shoulders, the neck clamp follows the frame
                    Matrix4x4 m = GearBody.FrameM(new Vector3(0f, 1.32f, 0f), Vector3.forward, Vector3.up, 1f);
                    Vector3[] on = FefGearCape.RestShape(spec, b, m, 0.1f);
                    int cols = 13;
                    Vector3 c0 = m.MultiplyPoint3x4(on[0]), cm = m.MultiplyPoint3x4(on[cols / 2]);
                    Log("  live corner y " + c0.y.ToString("0.000") + " centre y " + cm.y.ToString("0.000"));
                    // The expected corner at 1.22 is 0.10 below the frame origin, which matches
                    // the 0.1 passed to RestShape rather than the body's 0.06 arm drop.
                    E(Mathf.Abs(c0.y - 1.22f) < 0.004f, "top corner world y " + c0.y + " not on the live shoulder line " + 1.22f);
                    // The centre has to land within 0.05 below the live neck at 1.32.
                    E(cm.y < 1.32f && cm.y > 1.2700001f, "top centre world y " + cm.y + " not just under the live neck 1.32");
                    // The bound is 1.62 - 0.20 + 0.11 = 1.53, taken from the bind Head height.
                    E(cm.y < b.P("Head").y - 0.20f + 0.11f, "top centre not below the head");
                }
                finally { FefGearCape.CapeFit = was; }
            }, 0.05f);
        }
    }
}
