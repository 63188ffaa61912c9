using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ---- The worn model's machinery, for one race part ----
    public class RaceFit
    {
        public LookPart Part;
        public bool HasBody => Body != null && Body.HasSurf;
        public bool HasPos;
        public Vector3 Pos;
        public GearBody Body;
        public string Bone;
        public Vector3 BonePos;
        public Matrix4x4 PartToVisual = Matrix4x4.identity;
        public bool Mirrored;
        public string Info = "";

        // Skin distance along dir, measured in the visual's space (NaN without a body).
        public float Skin(Vector3 p, Vector3 dir, float r = 0.016f, float win = 0.08f)
        {
            // Without a surface there is nothing to measure against, so NaN tells callers there
            // was no result rather than a distance of zero.
            if (!HasBody)
                return float.NaN;
            // The point and direction are moved into the visual's space first; the direction is
            // renormalised because the part matrix may scale it.
            var plocal = PartToVisual.MultiplyPoint3x4(p);
            var dvis = PartToVisual.MultiplyVector(dir).normalized;
            return FefRaceParts.Exit(Body, plocal, dvis, r, win);
        }
    }
}
