using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Dimensions, anchor bones and colours for a procedurally built saddle.</summary>
    public class SaddleStyle
    {
        public float FrontOffset;

        public bool Heavy;
        public bool Pads;
        public bool WingCut;
        public bool Panniers;

        // ---- structure -------------------------------------------------------
        public string Name = "saddle";
        public string[] Anchor = { "T_Spine_2" };         // bone(s) the seat rests on, front to back
        public string[] WingRoots = new string[0];        // for WingCut
        public float WingClear = 0.07f;
        public string FrontBone = "";
        public float SeatLen = 0.54f;
        public float SeatHalfW = 0.16f;
        public float SeatThick = 0.035f;
        public float PommelH = 0.085f;
        public float CantleH = 0.10f;

        public float ClothPadFront = 0.06f;
        public float ClothPadBack = 0.12f;
        public float ClothDrop = 0.40f;
        public float ClothThick = 0.014f;

        public float SkirtDrop = 0.30f;
        public float SkirtLen = 0.34f;
        public float GirthBack = 0.12f;

        public float GirthW = 0.075f;
        public float StirrupDrop = 0.62f;
        public float StirrupFwd = 0.03f;
        public float KnobH = 0.05f;
        public bool Knob = true;
        public string ClothTex = "linen";

        // pannier pouches
        public float PannierLen = 0.50f;
        public float PannierDrop = 0.55f;
        public float PannierThick = 0.18f;

        // ---- colours ---------------------------------------------------------
        public Color Leather = new Color(0.55f, 0.36f, 0.19f);
        public Color LeatherDark = new Color(0.36f, 0.22f, 0.12f);
        public Color Cloth = new Color(0.16f, 0.24f, 0.42f);
        public Color Trim = new Color(0.80f, 0.62f, 0.26f);
        public Color Metal = new Color(0.66f, 0.66f, 0.68f);
        public Color Brass = new Color(0.80f, 0.62f, 0.28f);
    }

    /// <summary>Body surface sampled over the spine (z × theta): per-ring centre height and radial profiles.</summary>
    public class SaddleBody
    {
        /// <summary>
        /// Angular samples per ring: 72 gives 5° steps around the spine.
        /// </summary>
        public const int NA = 72;
        /// <summary>
        /// Ring i lies at z = Z0 + i·Dz, for i in [0, NZ). Sampling needs NZ ≥ 2.
        /// </summary>
        public float Z0, Dz; public int NZ;
        public float[] Cy;                            // body centre height per ring
        /// <summary>
        /// Indexed [ring][angle], NZ × NA. Angle sample a sits at θ = -π + (a + 0.5)·2π/NA.
        /// </summary>
        public float[][] RB, RO;                      // body profile R(z,θ); outer R(z,θ)
        public int BodyPts;
        public int OuterPts;

        public float ZOf(int i) { return Z0 + i * Dz; }
        static float Wrap(float th)                    // into [-pi, pi)
        {
            // C# % keeps the sign of the dividend, so a negative remainder is lifted by 2π. For
            // example, 3.5π wraps to -0.5π.
            th = (th + Mathf.PI) % (2f * Mathf.PI);
            if (th < 0f) { th += 2f * Mathf.PI; }
            return th - Mathf.PI;
        }
        float Sample(float[][] R, float z, float th)   // bilinear over (z, θ)
        {
            // Capped just below NZ - 1 so i0 + 1 stays a valid ring. Any z past either end uses
            // the end rings.
            float fz = Mathf.Clamp((z - Z0) / Dz, 0f, NZ - 1.001f);
            int i0 = (int)fz; float u = fz - i0;
            // The -0.5 aligns with samples at cell centres. θ = -π gives fa = -0.5, which blends
            // samples 71 and 0 half and half.
            float fa = (Wrap(th) + Mathf.PI) / (2f * Mathf.PI) * NA - 0.5f;
            int a0 = Mathf.FloorToInt(fa); float v = fa - a0;
            // a1 is taken before a0 is wrapped. a0 = -1 gives a1 = 0, and a0 = 71 also gives a1 =
            // 0.
            int a1 = (a0 + 1) % NA; a0 = ((a0 % NA) + NA) % NA;
            float r0 = Mathf.Lerp(R[i0][a0], R[i0][a1], v);
            float r1 = Mathf.Lerp(R[i0 + 1][a0], R[i0 + 1][a1], v);
            return Mathf.Lerp(r0, r1, u);
        }
        public float CyAt(float z)
        {
            float fz = Mathf.Clamp((z - Z0) / Dz, 0f, NZ - 1.001f);
            int i0 = (int)fz;
            return Mathf.Lerp(Cy[i0], Cy[i0 + 1], fz - i0);
        }
        // Radial distance at (z, θ) on the outer or the body profile.
        public float R(float z, float th, bool outer)
        {
            return Sample(outer ? RO : RB, z, th);
        }
        public Vector3 Surf(float z, float th, float off, bool outer)
        {
            float r = R(z, th, outer) + off;
            // θ = 0 is straight up (+y) and θ = π/2 points to +x.
            return new Vector3(Mathf.Sin(th) * r, CyAt(z) + Mathf.Cos(th) * r, z);
        }
        public Vector3 Out(Vector3 p)               // outward unit (spine axis is z)
        {
            var r = new Vector3(p.x, p.y - CyAt(p.z), 0f);
            // A point on the axis has no direction, so up is returned.
            return r.sqrMagnitude > 1e-8f ? r.normalized : Vector3.up;
        }
        /// <summary>Theta of the widest point of the cross-section at z on the positive-x flank.</summary>
        public float WidestTheta(float z, bool outer)
        {
            float best = 0.5f * Mathf.PI, bestR = -1f;
            for (int i = 0; i < NA; i++)
            {
                float th = -Mathf.PI + (i + 0.5f) * 2f * Mathf.PI / NA;
                // Samples within 0.05 rad of the top or bottom are excluded.
                if (th <= 0.05f || th >= Mathf.PI - 0.05f) { continue; }    // flank only, not top or bottom
                float r = Surf(z, th, 0f, outer).x;
                if (r > bestR) { bestR = r; best = th; }
            }
            return best;
        }
        /// <summary>Theta at which an arc around the body at z, starting from the top, has travelled `len` on the side given by `sign`.</summary>
        public float ThetaAtArc(float z, float len, bool outer, float sign = 1f)
        {
            float th = 0f, acc = 0f, step = 0.010f;
            Vector3 prev = Surf(z, 0f, 0f, outer);
            // Any sign that is not negative, including 0, walks the +x side.
            sign = sign < 0 ? -1f : 1f;
            // The walk stops at this angle. If len is never reached, the angle where it stopped is
            // returned.
            while (th < 3.0473452f)
            {
                Vector3 cur = Surf(z, sign * (th + step), 0f, outer);
                float d = (cur - prev).magnitude;
                // The last step is interpolated linearly. For example, acc 0.30, d 0.02 and len
                // 0.31 add half a step, 0.005 rad.
                if (acc + d >= len) { th += step * Mathf.Clamp01((len - acc) / Mathf.Max(1e-5f, d)); break; }
                th += step; acc += d; prev = cur;
            }
            return sign * th;
        }
        public string BodyName = "";
        public string Others = "";
    }
}
