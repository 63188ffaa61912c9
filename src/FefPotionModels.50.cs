using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Value type, so copies are independent, but every copy still shares the same Stops array.
        /// </summary>
        private struct SpikeSpec
        {
            public float L, R0, Aspect, Curl, SCurve;
            public float TaperPow, TipR, RingDepth, Flare, Smooth, GrooveTwist;
            public float Glow;
            public int Rings, Grooves;
            public (float at, Color col)[] Stops;
            public Color GrooveCol;
        }

        private struct WandLook { public GearMat Wood, Metal, Grip, Inlay, Glow; }
    }
}
