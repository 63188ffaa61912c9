/*
 * Supplies the Fairy race body and its config-driven tweaks. Source looks up the bundle prefab
 * once and caches it, returning its attach_skin child. Forget clears that cache so the next Source
 * call searches again. Init binds the config entries. Until Init runs, the override properties
 * return null and the wing share falls back to 0.3.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// FAIRY body: loaded from prefab FEF_Race_Fairy in the fefraces bundle, using its attach_skin child.
    /// </summary>
    public static class FairyBody
    {
        public static bool Enabled = true;
        public static string Problem = "";
        public const string PrefabName = "FEF_Race_Fairy";
        public const string Bundle = "fefraces";

        public static int Built;
        static GameObject s_src;
        static bool s_looked;
        /// <summary>
        /// Searches again whenever nothing is cached, so a missing prefab is retried on every call.
        /// Problem keeps the last failure text and is not cleared when a later lookup succeeds.
        /// </summary>
        public static Transform Source()
        {
            if (!s_looked || s_src == null)
            {
                s_looked = true;
                s_src = FefBundles.Find<GameObject>(PrefabName, Bundle);
                if (s_src == null)
                    Problem = "FEF_Race_Fairy is not in the fefraces bundle";
            }
            // Yields null both when the prefab is absent and when it has no attach_skin child.
            return s_src != null ? s_src.transform.Find("attach_skin") : null; }
        public static void Forget() { s_src = null; s_looked = false; }
        static ConfigEntry<float> s_scaleCfg;
        static ConfigEntry<float> s_raiseCfg;
        static ConfigEntry<float> s_wingCfg;
        public static bool FemaleGen;
        /// <summary>Torso yaw share the wing roots follow.</summary>
        public static float WingFollowTorso
        {
            // A test value takes priority. The config value is clamped to 0..1, so 1.4 gives 1 and
            // -0.2 gives 0.
            get { return WingFollowTest ?? (s_wingCfg == null ? 0.3f : Mathf.Clamp01(s_wingCfg.Value)); }
        }
        public static bool WingLegacyTest;
        public static float? WingFollowTest;
        public static float? ScaleOverride
        {
            // Values of 0.01 or below, including the default 0, mean the scale is measured, so
            // null is returned.
            get { return s_scaleCfg != null && s_scaleCfg.Value > 0.01f ? new float?(s_scaleCfg.Value) : null; }
        }
        public static float? RaiseOverride
        {
            // Values of 90 or more, including the default 99, mean the raise is measured, so null
            // is returned.
            get { return s_raiseCfg != null && s_raiseCfg.Value < 90f ? new float?(s_raiseCfg.Value) : null; }
        }
        public static void Init(ConfigFile cfg)
        {
            // The value is copied once here, so later edits to this entry are not seen until Init
            // runs again.
            FemaleGen = cfg.Bind("2 Races",
                "FairyFemaleRollBody", true,
                "When true (default since 2026-11-20) the Fairy female wears the re-rolled Tripo body FEF_Race_Fairy_F " +
                "(fairy female2, wings rolled separately). false = the older FEF_Race_Fairy body with the tail.").Value;
            s_scaleCfg = cfg.Bind("2 Races", "FairyHelmetScale", 0f,
                "Fairy helmet scale override (1.0 = vanilla size). 0 = measured from her head against the vanilla head.");
            s_wingCfg = cfg.Bind("2 Races", "FairyWingFollowTorso", 0.05f,
                "How much the Fairy wing roots turn with the torso's idle yaw (Spine2): 0 = the wings stay square to " +
                "the body facing, 1 = they turn fully with Spine2. Default 0.05: the idle holds Spine2 at ~20 deg " +
                "yaw, and 0.3 left the wing tips 10 cm apart (2026-11-05).");
            s_raiseCfg = cfg.Bind("2 Races", "FairyHelmetRaise", 99f,
                "Fairy helmet raise override in metres. 99 = measured.");
        }
    }
}
