// Stand-in for UnityEngine, written for this plug-in: ParticleSystem.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public struct Burst
        {
        }
        public struct ColorOverLifetimeModule
        {
        }
        public struct EmissionModule
        {
        }
        public struct MainModule
        {
        }
        public struct MinMaxCurve
        {
        }
        public struct MinMaxGradient
        {
        }
        public struct ShapeModule
        {
        }
        public struct SizeOverLifetimeModule
        {
        }
        public struct TextureSheetAnimationModule
        {
        }
    }
}
