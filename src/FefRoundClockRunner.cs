using System;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Persistent object that drives FefRoundClock.Tick once per frame with `Time.deltaTime`.</summary>
    [DefaultExecutionOrder(-1000)]   // runs before ordinary scripts' Update()
    public class FefRoundClockRunner : MonoBehaviour
    {
        static FefRoundClockRunner s_inst;
        /// <summary>
        /// Safe to call repeatedly; only the first call creates the object.
        /// </summary>
        public static void Ensure()
        {
            if (s_inst != null) { return; }
            var go = new GameObject("FEF_RoundClock");
            // Survives scene loads, so ticking continues across level changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefRoundClockRunner>();
        }
        /// <summary>
        /// An exception is logged as a warning and does not stop later frames from ticking.
        /// </summary>
        void Update() { try { FefRoundClock.Tick(Time.deltaTime); } catch (Exception e) { Jotunn.Logger.LogWarning("fef round clock: " + e.Message); } }
    }
}
