// Stand-in for UnityEngine, written for this plug-in: ParticleSystem.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps its settings; the modules are views on the system, so a copied module writes through. Emit counts
    /// particles (up to maxParticles), Stop with clearing removes them; nothing moves or draws.
    /// </summary>
    public class ParticleSystem : Component
    {
        [Serializable]
        private class Values
        {
            public bool loop = true;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public MinMaxCurve gravityModifier = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float randomDirectionAmount;
            public Vector3 rotation;
            public Vector3 scale = new Vector3(1f, 1f, 1f);
            public bool colorEnabled;
            public MinMaxGradient color = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool sheetEnabled;
            public ParticleSystemAnimationMode sheetMode;
            public ParticleSystemAnimationType sheetAnimation;
            public int numTilesX = 1;
            public int numTilesY = 1;
            public MinMaxCurve frameOverTime = 0f;
            public MinMaxCurve startFrame = 0f;
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve vx = 0f;
            public MinMaxCurve vy = 0f;
            public MinMaxCurve vz = 0f;
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
        }

        private readonly Values m_values = new Values();
        private bool m_playing;
        private int m_particleCount;

        public bool isPlaying
        {
            get { return m_playing; }
        }

        public int particleCount
        {
            get { return m_particleCount; }
        }

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        public TextureSheetAnimationModule textureSheetAnimation
        {
            get { return new TextureSheetAnimationModule(this); }
        }

        public VelocityOverLifetimeModule velocityOverLifetime
        {
            get { return new VelocityOverLifetimeModule(this); }
        }

        public NoiseModule noise
        {
            get { return new NoiseModule(this); }
        }

        public void Play()
        {
            m_playing = true;
            ForChildren(p => p.m_playing = true);
        }

        /// <summary>
        /// Pauses only this system, unlike Unity, whose Pause() with no argument also pauses the
        /// child systems.
        /// </summary>
        public void Pause()
        {
            m_playing = false;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_particleCount = 0;
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        public void Emit(int count)
        {
            // Only a number changes, clamped to 0..maxParticles (900 + 200 with the default 1000
            // gives 1000); Unity spawns real particles with positions and lifetimes, and this stub
            // places none.
            m_particleCount = Math.Max(0, Math.Min(m_values.maxParticles, m_particleCount + count));
        }

        public bool IsAlive(bool withChildren)
        {
            // The count never falls with time here, unlike Unity, where particles die after their
            // lifetime, so after Emit this stays true until a clearing Stop or a Simulate resets
            // the count.
            if (m_playing || m_particleCount > 0) return true;
            if (!withChildren) return false;
            bool alive = false;
            ForChildren(p => alive |= p.IsAlive(false));
            return alive;
        }

        /// <summary>Fast-forwards: a restart clears the particles, and a system that is not looping stops after its lifetime.</summary>
        public void Simulate(float t, bool withChildren, bool restart)
        {
            if (restart) m_particleCount = 0;
            // Nothing is advanced by t, unlike Unity; a non-looping system only loses its
            // particles once t reaches startLifetime.constantMax, and isPlaying is left as it was
            // in every case.
            if (!m_values.loop && t >= m_values.startLifetime.constantMax) m_particleCount = 0;
            if (withChildren) ForChildren(p => p.Simulate(t, false, restart));
        }

        private void ForChildren(Action<ParticleSystem> a)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p != this) a(p);
            }
        }

        public struct MinMaxCurve
        {
            private float m_max;

            public MinMaxCurve(float constant)
            {
                m_max = constant;
            }

            /// <summary>
            /// The min is dropped here; Unity keeps it as constantMin and switches the curve to its
            /// two-constants mode.
            /// </summary>
            public MinMaxCurve(float min, float max)
            {
                m_max = max;
            }

            /// <summary>
            /// The curve is dropped and only the multiplier is kept, unlike Unity, which stores
            /// both.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_max = multiplier;
            }

            /// <summary>
            /// This is the only value the stub keeps; Unity's MinMaxCurve also has constantMin,
            /// constant, mode and curve members, which are missing here.
            /// </summary>
            public float constantMax
            {
                get { return m_max; }
                set { m_max = value; }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            private Color m_min;
            private Color m_max;
            private Gradient m_gradient;
            private ParticleSystemGradientMode m_mode;

            public MinMaxGradient(Color color)
            {
                m_min = color;
                m_max = color;
                m_gradient = null;
                m_mode = 0;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_min = min;
                m_max = max;
                m_gradient = null;
                m_mode = ParticleSystemGradientMode.TwoColors;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_min = new Color(1f, 1f, 1f, 1f);
                m_max = m_min;
                m_gradient = gradient;
                m_mode = ParticleSystemGradientMode.Gradient;
            }

            public Gradient gradient
            {
                get { return m_gradient; }
                set { m_gradient = value; }
            }

            public ParticleSystemGradientMode mode
            {
                get { return m_mode; }
                set { m_mode = value; }
            }

            public Color color
            {
                get { return m_max; }
                set { m_max = value; }
            }

            public Color colorMin
            {
                get { return m_min; }
                set { m_min = value; }
            }

            public Color colorMax
            {
                get { return m_max; }
                set { m_max = value; }
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;

            internal MainModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool loop { get { return m_ps.m_values.loop; } set { m_ps.m_values.loop = value; } }
            public bool playOnAwake { get { return m_ps.m_values.playOnAwake; } set { m_ps.m_values.playOnAwake = value; } }
            public int maxParticles { get { return m_ps.m_values.maxParticles; } set { m_ps.m_values.maxParticles = value; } }
            public MinMaxCurve gravityModifier { get { return m_ps.m_values.gravityModifier; } set { m_ps.m_values.gravityModifier = value; } }
            public MinMaxCurve startLifetime { get { return m_ps.m_values.startLifetime; } set { m_ps.m_values.startLifetime = value; } }
            public MinMaxCurve startSize { get { return m_ps.m_values.startSize; } set { m_ps.m_values.startSize = value; } }
            public MinMaxCurve startSpeed { get { return m_ps.m_values.startSpeed; } set { m_ps.m_values.startSpeed = value; } }
            public MinMaxCurve startRotation { get { return m_ps.m_values.startRotation; } set { m_ps.m_values.startRotation = value; } }
            public MinMaxGradient startColor { get { return m_ps.m_values.startColor; } set { m_ps.m_values.startColor = value; } }
            public ParticleSystemScalingMode scalingMode { get { return m_ps.m_values.scalingMode; } set { m_ps.m_values.scalingMode = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_ps.m_values.simulationSpace; } set { m_ps.m_values.simulationSpace = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.emissionEnabled; } set { m_ps.m_values.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_ps.m_values.rateOverTime; } set { m_ps.m_values.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.shapeEnabled; } set { m_ps.m_values.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return m_ps.m_values.shapeType; } set { m_ps.m_values.shapeType = value; } }
            public float angle { get { return m_ps.m_values.angle; } set { m_ps.m_values.angle = value; } }
            public float radius { get { return m_ps.m_values.radius; } set { m_ps.m_values.radius = value; } }
            public float radiusThickness { get { return m_ps.m_values.radiusThickness; } set { m_ps.m_values.radiusThickness = value; } }
            public float randomDirectionAmount { get { return m_ps.m_values.randomDirectionAmount; } set { m_ps.m_values.randomDirectionAmount = value; } }
            public Vector3 rotation { get { return m_ps.m_values.rotation; } set { m_ps.m_values.rotation = value; } }
            public Vector3 scale { get { return m_ps.m_values.scale; } set { m_ps.m_values.scale = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.colorEnabled; } set { m_ps.m_values.colorEnabled = value; } }
            public MinMaxGradient color { get { return m_ps.m_values.color; } set { m_ps.m_values.color = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.sizeEnabled; } set { m_ps.m_values.sizeEnabled = value; } }
            public MinMaxCurve size { get { return m_ps.m_values.size; } set { m_ps.m_values.size = value; } }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_ps;

            internal TextureSheetAnimationModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.sheetEnabled; } set { m_ps.m_values.sheetEnabled = value; } }
            public ParticleSystemAnimationMode mode { get { return m_ps.m_values.sheetMode; } set { m_ps.m_values.sheetMode = value; } }
            public ParticleSystemAnimationType animation { get { return m_ps.m_values.sheetAnimation; } set { m_ps.m_values.sheetAnimation = value; } }
            public int numTilesX { get { return m_ps.m_values.numTilesX; } set { m_ps.m_values.numTilesX = value; } }
            public int numTilesY { get { return m_ps.m_values.numTilesY; } set { m_ps.m_values.numTilesY = value; } }
            public MinMaxCurve frameOverTime { get { return m_ps.m_values.frameOverTime; } set { m_ps.m_values.frameOverTime = value; } }
            public MinMaxCurve startFrame { get { return m_ps.m_values.startFrame; } set { m_ps.m_values.startFrame = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.velocityEnabled; } set { m_ps.m_values.velocityEnabled = value; } }
            public ParticleSystemSimulationSpace space { get { return m_ps.m_values.velocitySpace; } set { m_ps.m_values.velocitySpace = value; } }
            public MinMaxCurve x { get { return m_ps.m_values.vx; } set { m_ps.m_values.vx = value; } }
            public MinMaxCurve y { get { return m_ps.m_values.vy; } set { m_ps.m_values.vy = value; } }
            public MinMaxCurve z { get { return m_ps.m_values.vz; } set { m_ps.m_values.vz = value; } }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_ps;

            internal NoiseModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_values.noiseEnabled; } set { m_ps.m_values.noiseEnabled = value; } }
            public MinMaxCurve strength { get { return m_ps.m_values.noiseStrength; } set { m_ps.m_values.noiseStrength = value; } }
            public float frequency { get { return m_ps.m_values.noiseFrequency; } set { m_ps.m_values.noiseFrequency = value; } }
        }
    }
}
