using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// The water of a Realm Forge sea place is calm. The corner depths of
    /// each water volume are scaled down by WaveScale. These depths drive the
    /// wave height. The surface lookup inside a sea place gives the flat
    /// water level.
    public static class FefRealmWater
    {
        // The width of the fade ring around each sea place.
        public const float Fade = 130f;

        /// This gives 0 in a sea place and up to 15 m past its radius. Across
        /// the next 130 m it rises smoothly to 1. Past that, and away from any
        /// sea place, it is 1.
        public static float WaveScale(float x, float z)
        {
            float best = 1f;
            List<FefRealmBuild.Instance> list = Seas();
            for (int i = 0; i < list.Count; i++)
            {
                FefRealmBuild.Instance inst = list[i];
                // Distance past radius + 15. For radius 100, a point 180 m from the anchor is 65 m
                // past, so SmoothStep gives 0.5.
                float out01 = new Vector2(x - inst.Anchor.x, z - inst.Anchor.z).magnitude - (inst.Radius + 15f);
                // The nearest sea place wins: the smallest scale over all of them.
                if (out01 < Fade) { best = Mathf.Min(best, out01 <= 0f ? 0f : Mathf.SmoothStep(0f, 1f, out01 / Fade)); }
            }
            return best;
        }

        public static bool AnySea() { return Seas().Count > 0; }

        // The Realm Forge sea places, gathered once per frame, because
        // WaveScale runs on every surface lookup.
        private static readonly List<FefRealmBuild.Instance> s_seas = new List<FefRealmBuild.Instance>();
        private static int s_seasFrame = -1;

        private static List<FefRealmBuild.Instance> Seas()
        {
            // Rebuilt once per frame. Invalidate's -1 never equals a frame count, so it forces a
            // rebuild.
            int frame = UnityEngine.Time.frameCount;
            if (frame != s_seasFrame)
            {
                s_seasFrame = frame;
                s_seas.Clear();
                foreach (var kv in FefRealm.Instances)
                {
                    if (kv.Value != null && kv.Value.Sea) { s_seas.Add(kv.Value); }
                }
            }
            return s_seas;
        }

        /// Gather the sea places again on the next call, for when places are
        /// built or removed.
        public static void Invalidate() { s_seasFrame = -1; }

        /// This scales a volume's four corner depths by WaveScale, taken at
        /// the corners of its collider bounds. It then refreshes the single
        /// depth value used when all four corners are equal.
        public static void Apply(WaterVolume w)
        {
            // With no sea place, volumes keep the game's depths.
            if (w == null || w.m_heightmap == null || !AnySea()) { return; }
            Collider col = w.GetComponent<Collider>();
            Vector3 c = w.transform.position;
            // Without a collider, half-extents of 32 m are assumed.
            Vector3 ext = col != null ? col.bounds.extents : new Vector3(32f, 0f, 32f);
            // corners: 0 NW (-x,+z), 1 NE, 2 SE (+x,-z), 3 SW
            float[] cx = { c.x - ext.x, c.x + ext.x, c.x + ext.x, c.x - ext.x };
            float[] cz = { c.z + ext.z, c.z + ext.z, c.z - ext.z, c.z - ext.z };
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                float scale = WaveScale(cx[i], cz[i]);
                if (scale >= 0.999f) { continue; }
                // This multiplies the depths that DetectWaterDepth just set. It must run once per
                // detection, or the depths shrink twice.
                w.m_normalizedDepth[i] *= scale;
                changed = true;
            }
            if (!changed) { return; }
            // with every corner the same value, the single-depth path is used
            float[] d = w.m_normalizedDepth;
            // The value is -1 when the corners differ, so the per-corner path is used.
            w.m_oneDepth = d[0].Equals(d[1]) && d[0].Equals(d[2]) && d[0].Equals(d[3]) ? d[0] : -1f;
        }

        /// This runs depth detection and material setup again on every loaded
        /// water volume. Call it after a sea place is built or removed.
        public static void RefreshAll()
        {
            // The loop walks a copy of the volume list.
            WaterVolume[] all = WaterVolume.Instances.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                WaterVolume w = all[i];
                if (w == null || w.m_heightmap == null) { continue; }
                try
                {
                    w.DetectWaterDepth();
                    w.SetupMaterial();
                }
                catch {}
            }
        }
    }

    /// DetectWaterDepth sets the corner depths. After it runs, the sea place
    /// scaling is applied.
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.DetectWaterDepth))]
    public static class FefRealmWater_Depth_Patch
    {
        private static void Postfix(WaterVolume __instance)
        {
            try { FefRealmWater.Apply(__instance); } catch { }
        }
    }

    /// UpdateMaterials runs only for a volume that has a water surface.
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.UpdateMaterials))]
    public static class FefWater_DeadSurface_Patch
    {
        private static bool Prefix(WaterVolume __instance)
        {
            // Returning false skips the game's method for volumes without a surface.
            return __instance != null && __instance.m_waterSurface != null;
        }
    }

    /// Inside a sea place, WaterVolume.GetWaterSurface gives the flat water
    /// level. The game's own path is kept for volumes with `m_forceDepth`,
    /// for the case where no sea place exists, and for points where the
    /// waves are not scaled away.
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    public static class FefRealmWater_Surface_Patch
    {
        private static bool Prefix(WaterVolume __instance, Vector3 point, ref float __result)
        {
            if (__instance.m_forceDepth >= 0f || !FefRealmWater.AnySea()) { return true; }
            // Any wave scale above 0.001 keeps the game's waves. Only fully calm points get the
            // flat level.
            if (FefRealmWater.WaveScale(point.x, point.z) > 0.001f) { return true; }
            __result = __instance.transform.position.y + __instance.m_surfaceOffset;
            return false;
        }
    }
}
