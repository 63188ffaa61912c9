using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Sea places (#164): water that lies the way the biome says. A WaterVolume's level comes from its heightmap - detected
    // once, when it falls asleep - so a builder who raised terrain inside a sea would come back to land standing in the
    // deep. Every level and every surface read past the first is taken down where a realm place asks for it, fading back
    // over the shore so a coast is still a coast. Terrain stays the builder's: rock stands on the seabed like anywhere else.
    public static class FefRealmWater
    {
        public const float Fade = 130f;   // metres of shore to the full deep

        /// <summary>0 standing inside a sea place's deep part, 1 out in the world proper.</summary>
        public static float WaveScale(float x, float z)
        {
            float w = 1f;
            List<FefRealmBuild.Instance> seas = Seas();
            for (int i = 0; i < seas.Count; i++)
            {
                FefRealmBuild.Instance inst = seas[i];
                // Distance past the deep part. The deep extends 15 m beyond the place's radius.
                float overDeep = new Vector2(x - inst.Anchor.x, z - inst.Anchor.z).magnitude - (inst.Radius + 15f);
                // The smallest factor wins where seas overlap. 65 m past the deep edge, SmoothStep
                // of 0.5 gives 0.5.
                if (overDeep < Fade) w = Mathf.Min(w, overDeep <= 0f ? 0f : Mathf.SmoothStep(0f, 1f, overDeep / Fade));
            }
            return w;
        }

        /// <summary>Quick gate for the per-frame postfixes: no waves over anything when no sea place is built.</summary>
        public static bool AnySea() { return Seas().Count > 0; }

        private static readonly List<FefRealmBuild.Instance> s_seas = new List<FefRealmBuild.Instance>();
        private static int s_seasFrame = -1;

        /// <summary>The sea places built right now, found once per frame (Apply / GetWaterSurface are hot).</summary>
        private static List<FefRealmBuild.Instance> Seas()
        {
            int frame = Time.frameCount;
            if (frame != s_seasFrame)
            {
                // Filled at most once per frame. Invalidate forces a refill in the same frame.
                s_seasFrame = frame; s_seas.Clear();
                foreach (FefRealmBuild.Instance inst in FefRealm.Instances.Values)
                    if (inst != null && inst.Sea) s_seas.Add(inst);
            }
            return s_seas;
        }

        /// <summary>Forget the cached sea list (a realm place came or went).</summary>
        public static void Invalidate() { s_seasFrame = -1; }

        public static void Apply(WaterVolume w)
        {
            if (w == null || w.m_heightmap == null || !AnySea()) return;
            Collider c = w.GetComponent<Collider>();
            Vector3 p = w.transform.position;
            // With no collider the volume is taken as 64 m square.
            Vector3 e = c != null ? c.bounds.extents : new Vector3(32f, 0f, 32f);
            float[] xs = { p.x - e.x, p.x + e.x, p.x + e.x, p.x - e.x };   // the four corners ZoneSystem probes
            float[] zs = { p.z + e.z, p.z + e.z, p.z - e.z, p.z - e.z };
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                float scale = WaveScale(xs[i], zs[i]);
                // Only corners with a real reduction are touched, so volumes out in the world stay
                // exactly as detected.
                if (scale < 0.999f) { w.m_normalizedDepth[i] *= scale; changed = true; }
            }
            if (!changed) return;
            float[] d = w.m_normalizedDepth;
            // One shared depth lets the volume use a single value. Differing corners set it to -1.
            w.m_oneDepth = d[0].Equals(d[1]) && d[0].Equals(d[2]) && d[0].Equals(d[3]) ? d[0] : -1f;
        }

        public static void RefreshAll()
        {
            foreach (WaterVolume w in WaterVolume.Instances.ToArray())
            {
                if (w == null || w.m_heightmap == null) continue;
                // Re-running detection lets the depth postfix scale every volume again after
                // places change.
                try { w.DetectWaterDepth(); w.SetupMaterial(); }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(WaterVolume), "DetectWaterDepth")]
    public static class FefRealmWater_Depth_Patch
    {
        private static void Postfix(WaterVolume __instance)
        {
            try { FefRealmWater.Apply(__instance); }
            catch { }
        }
    }

    /// <summary>A water volume whose surface object is gone has no material to update: skip UpdateMaterials there.</summary>
    [HarmonyPatch(typeof(WaterVolume), "UpdateMaterials")]
    public static class FefWater_DeadSurface_Patch
    {
        private static bool Prefix(WaterVolume __instance)
        {
            return __instance != null && __instance.m_waterSurface != null;   // dead surface object: nothing to update
        }
    }

    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    public static class FefRealmWater_Surface_Patch
    {
        private static bool Prefix(WaterVolume __instance, Vector3 point, ref float __result)
        {
            // A forced depth keeps vanilla behaviour.
            if (__instance.m_forceDepth >= 0f || !FefRealmWater.AnySea()) return true;
            if (FefRealmWater.WaveScale(point.x, point.z) > 0.001f) return true;   // over the shore: the real swell
            // In the deep part the surface is flat at the volume's level, with no waves.
            __result = __instance.transform.position.y + __instance.m_surfaceOffset;
            return false;
        }
    }
}
