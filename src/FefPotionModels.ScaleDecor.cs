using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The extras of the scale parts, drawn on the lead plate inside its own frame (see
    // ScaleScatterBuild): each sits on the plate's top through ShieldTopY.
    public static partial class FefPotionModels
    {
        // The top of the lead plate at u (0 root .. 1 tip) and v (-1 .. 1 across).
        private static Vector3 ScaleTop(ScaleSt st, float u, float v)
            => new Vector3((u - 0.5f) * st.L, GearMesh.ShieldTopY(u, v, st.L, st.W, st.T * 2f, s_slope, 0.0006f), v * GearMesh.ShieldHw(u, st.W));

        // Specks of dirt caught on the kobold scale.
        private static void KoboldScaleDecor(GearMesh m, ScaleSt st, GearMat grit)
        {
            for (int i = 0; i < 7; i++)
                m.Ellipsoid(ScaleTop(st, 0.2f + 0.6f * Hs(i * 3 + 1), (Hs(i * 5 + 2) - 0.5f) * 1.2f), Vector3.right * 0.0018f, Vector3.up * 0.0008f, Vector3.forward * 0.0016f, grit, 6);
        }

        // A pale belly stripe along the lizardfolk scale's middle.
        private static void LizardfolkScaleDecor(GearMesh m, ScaleSt st, GearMat belly)
        {
            var pts = new List<Vector3>();
            for (int i = 0; i <= 6; i++) pts.Add(ScaleTop(st, Mathf.Lerp(0.15f, 0.6f, i / 6f), 0f));
            m.Path(pts, u => 0.0016f * (1f - 0.6f * u), belly, 5, true, 0.4f);
        }

        // A bright ridge line down the merfolk scale's keel.
        private static void MerfolkScaleDecor(GearMesh m, ScaleSt st)
        {
            var pts = new List<Vector3>();
            for (int i = 0; i <= 8; i++) pts.Add(ScaleTop(st, Mathf.Lerp(0.1f, 0.8f, i / 8f), 0f));
            m.Path(pts, u => 0.0009f, st.Ridge, 4, true, 0.5f);
        }

        // Sulphur crust in the pit fiend scale's root corners.
        private static void PitFiendScaleDecor(GearMesh m, ScaleSt st, GearMat sul)
        {
            for (int i = 0; i < 5; i++)
            {
                float r = 0.0025f + 0.002f * Hs(i * 7 + 3);
                m.Ellipsoid(ScaleTop(st, 0.12f + 0.2f * Hs(i * 3), (i % 2 == 0 ? 1f : -1f) * (0.3f + 0.4f * Hs(i * 11 + 1))), Vector3.right * r, Vector3.up * r * 0.45f, Vector3.forward * r, sul, 6);
            }
        }

        // Three horn nubs along the tarrasque scale's keel.
        private static void TarrasqueScaleDecor(GearMesh m, ScaleSt st, GearMat horn)
        {
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = ScaleTop(st, 0.3f + 0.18f * i, 0f);
                float r = st.T * (0.9f - 0.2f * i);
                m.Tube(at - Vector3.up * r * 0.3f, at + new Vector3(r * 0.8f, r * 1.6f, 0f), r, r * 0.1f, horn, 8, true);
            }
        }

        // Dragon scales: two small ridge spikes on the red, a rime of frost specks on the white.
        private static void DragonScaleDecor(GearMesh m, ScaleSt st, bool red)
        {
            if (red)
                for (int i = 0; i < 2; i++)
                {
                    Vector3 at = ScaleTop(st, 0.4f + 0.2f * i, 0f);
                    m.Tube(at - Vector3.up * 0.001f, at + new Vector3(0.004f, 0.005f, 0f), 0.0025f, 0.0003f, st.Ridge, 6, true);
                }
            else
                for (int i = 0; i < 9; i++)
                    m.Ball(ScaleTop(st, 0.15f + 0.7f * Hs(i * 13 + 5), (Hs(i * 7 + 4) - 0.5f) * 1.4f), 0.0009f + 0.0007f * Hs(i), st.Ridge, 4);
        }
    }
}
