/*
 * Maps body heights between a reference frame, whose crotch and armpit heights are the Van
 * constants, and a race frame with its own crotch and armpit heights, by linear interpolation
 * across the crotch-to-armpit band. Moves turns reference vertex heights into clamped per-vertex
 * displacements toward the race band, and PaintTarget maps a race height back into the reference
 * frame with a fade weight. Both fade their effect to zero within the fade distance outside the
 * band. The public static fields hold shared values for other code to set and read.
 */
using System.Collections.Generic; using UnityEngine;
namespace FairyRace
{
    public static class FefTrunkReachMath
    {
        public const float VanCrotch = 0.898f;
        public const float VanArmpit = 1.455f;
        public const float VanHeight = 1.926f;
        public const float FadeM   = 0.10f;
        public const float CapM    = 0.25f;

        public static float LastCrotchR, LastArmpitR;
        public static float LastTopAfter  = float.NaN;
        public static float LastTopBefore = float.NaN;
        public static float LastHemBefore = float.NaN;
        public static float LastHemAfter  = float.NaN;
        public static string LastPiece = "";
        public static string LastWaistNote = "";
        public static bool PaintLast;
        public static int PaintMoved;
        public static float PaintMaxUp, PaintMaxDown;
        public static string Last = "";
        public static readonly Dictionary<string, Vector4> ByPiece =
            new Dictionary<string, Vector4>();
        public static float[] Moves(float[] hVan, float[] hRace, float[] armW,
            float cV, float aV, float cR, float aR, float fade, float cap,
            out int moved, out float maxAbs)
        {
            int n = hVan.Length;
            float[] mv = new float[n];
            moved = 0; maxAbs = 0f;
            float vH = aV - cV;
            // A band under 5 cm, or arrays of unequal length, yields all-zero moves with moved and
            // maxAbs left at zero.
            if (vH < 0.05f || n != hRace.Length)
                return mv;
            for (int i = 0; i < n; i++)
            {
                float hv = hVan[i];
                float t = (hv - cV) / vH; // 0 crotch..1 armpit
                // Example: cV=0.898, aV=1.455, hv=1.1765 gives t=0.5; with cR=0.8 and aR=1.4,
                // h0=1.1.
                float h0 = cR + t * (aR - cR);
                float ramp = 1f;
                if (hv < cV)
                    ramp *= Mathf.Clamp01(1f - (cV - hv) / fade);
                if (hv > aV)
                    ramp *= Mathf.Clamp01(1f - (hv - aV) / fade);
                if (armW != null)
                    ramp *= 1f - Mathf.Clamp01(armW[i]);
                float usable = h0 - hRace[i];
                // Continuing the example, hRace=1.05 gives usable=0.05, and with ramp 1 the move
                // is 0.05, well under a 0.25 cap.
                float d = Mathf.Clamp(usable * ramp, -cap, cap);
                mv[i] = d;
                if (Mathf.Abs(d) > 1e-4f) { moved++; maxAbs = Mathf.Max(maxAbs, Mathf.Abs(d)); }
            }
            return mv;
        }
        public static float PaintTarget(float hR, float cV, float aV, float cR, float aR, float fade, out float weight)
        {
            weight = 0f;
            if (float.IsNaN(hR) || float.IsNaN(cV) || float.IsNaN(aV)
                || float.IsNaN(cR) || float.IsNaN(aR)
                || aR - cR < 0.05f || aV - cV < 0.05f)
                return float.NaN;
            float t = (hR - cR) / (aR - cR);
            weight = 1f;
            // Floors fade so a zero or negative value cannot divide by zero.
            float f = Mathf.Max(1e-4f, fade);
            if (hR < cR)
                weight *= Mathf.Clamp01(1f - (cR - hR) / f);
            if (hR > aR)
                weight *= Mathf.Clamp01(1f - (hR - aR) / f);
            return cV + t * (aV - cV);
        }
        /// <summary>
        /// Formats metres as centimetres with one decimal, so 0.1234 gives "12.3".
        /// </summary>
        public static string F1(float m) { return (m * 100f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
        public static string PaintNote = "";
    }
}
