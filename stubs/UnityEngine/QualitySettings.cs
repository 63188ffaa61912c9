// Stand-in for UnityEngine, written for this plug-in: QualitySettings.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The quality levels of a default project; the settings keep what is set (nothing is drawn with them).</summary>
    public class QualitySettings
    {
        private static int s_Level = 5;

        public static string[] names { get { return new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" }; } }
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.VeryHigh;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int masterTextureLimit { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.ForceEnable;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool streamingMipmapsActive { get; set; }
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
        /// <summary>
        /// This is always Linear here, while Unity reports the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace { get { return ColorSpace.Linear; } }

        public static int GetQualityLevel()
        {
            return s_Level;
        }

        /// <summary>
        /// applyExpensiveChanges is ignored, and the other settings here keep their values, while
        /// Unity applies the chosen level's settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            s_Level = Mathf.Clamp(index, 0, names.Length - 1);
        }
    }
}
