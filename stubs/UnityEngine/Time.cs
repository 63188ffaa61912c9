// Stand-in for UnityEngine, written for this plug-in: Time.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Clock of the stand-in engine: EngineLoop.RunFrame advances it; nothing here reads the wall clock.</summary>
    public class Time
    {
        private static float s_deltaTime;
        private static float s_fixedDeltaTime = 0.02f;
        private static float s_timeScale = 1f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad { get; private set; }
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; private set; }
        /// <summary>When above 0, each frame lasts 1/captureFramerate seconds whatever the host passes to RunFrame.</summary>
        public static int captureFramerate { get; set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        /// <summary>The frame's scaled step; inside FixedUpdate it is the fixed step, as in the engine.</summary>
        public static float deltaTime { get { return inFixedTimeStep ? s_fixedDeltaTime : s_deltaTime; } }
        public static float fixedDeltaTime { get { return s_fixedDeltaTime; } set { s_fixedDeltaTime = Math.Max(0.0001f, value); } }

        public static float timeScale
        {
            get { return s_timeScale; }
            set { s_timeScale = Math.Max(0f, value); }
        }

        internal static void BeginFrame(float dt)
        {
            if (captureFramerate > 0) dt = 1f / captureFramerate;
            if (dt < 0f) dt = 0f;
            unscaledDeltaTime = dt;
            s_deltaTime = Math.Min(dt, maximumDeltaTime) * s_timeScale;
            time += s_deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            timeSinceLevelLoad += s_deltaTime;
            frameCount++;
        }

        internal static void EnterFixedStep()
        {
            inFixedTimeStep = true;
        }

        internal static void LeaveFixedStep()
        {
            inFixedTimeStep = false;
        }
    }
}
