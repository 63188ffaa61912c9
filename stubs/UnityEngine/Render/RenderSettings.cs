// Stand-in for UnityEngine, written for this plug-in: RenderSettings.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderSettings : Object
    {
        public static AmbientMode ambientMode;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity = 1f;
        public static SphericalHarmonicsL2 ambientProbe;
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity = 0.01f;
        public static float fogStartDistance;
        public static float fogEndDistance = 300f;
        public static float haloStrength = 0.5f;
        public static float flareStrength = 1f;
        public static Material skybox;
        public static Light sun;
        public static DefaultReflectionMode defaultReflectionMode;
        public static int defaultReflectionResolution = 128;
        public static int reflectionBounces = 1;
        public static float reflectionIntensity = 1f;
        public static Texture customReflection;
        /// <summary>
        /// Kept apart from customReflection here, while in Unity both names reach the one custom
        /// reflection setting.
        /// </summary>
        public static Texture customReflectionTexture;
    }
}
