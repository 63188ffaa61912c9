using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Fire on a creature's bones: per emitter, a rig under the entity's
    /// Visual object that follows its bone, carrying a particle system and,
    /// where asked, a flickering point light.
    /// </summary>
    public class FefCreatureFire : MonoBehaviour
    {
        /// <summary>
        /// Per emitter, the bone's path under the entity root.
        /// </summary>
        public string[] Paths;

        /// <summary>
        /// Per emitter, as parallel arrays: placement on the bone, emitting
        /// box, particle kind, rate, size, lifetime, rise and light range;
        /// a colour with alpha above zero replaces the default fire colour.
        /// </summary>
        public UnityEngine.Matrix4x4[] Offsets;
        /// <summary>
        /// All arrays are indexed like Paths and must be at least as long, except Colors. Unmatched
        /// or zero-alpha colours fall back to the default fire colour.
        /// </summary>
        public UnityEngine.Vector3[] Boxes;
        public string[] Kinds;
        public float[] Rates;
        public float[] Sizes;
        public float[] Lives;
        public float[] Rises;
        public float[] Lights;
        public Color[] Colors;

        /// <summary>
        /// The count of emitters actually built.
        /// </summary>
        public int Built;

        private void Start()
        {
            // An exception stops the remaining emitters, but the rigs already built stay in place.
            try
            {
                Build();
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("Creature fire on " + name + ": " + e.Message);
            }
        }

        private void Build()
        {
            if (Paths == null)
            {
                return;
            }
            // Under the entity's Visual object, if it has one.
            Transform vis = transform.Find("Visual") ?? transform;
            for (int i = 0; i < Paths.Length; ++i)
            {
                // An emitter whose bone path is not found is skipped without a rig.
                Transform bone = transform.Find(Paths[i]);
                if (bone == null)
                {
                    continue;
                }
                GameObject rig = new GameObject("fef_cfire_" + i);
                rig.layer = vis.gameObject.layer;
                rig.transform.SetParent(vis, false);
                FefCreaturePart part = rig.AddComponent<FefCreaturePart>();
                part.Bone = bone;
                part.BoneName = bone.name;
                part.Offset = Offsets[i];
                // The rig is placed now so that lossyScale below already reflects the bone.
                part.Place();

                // The rig's world scale scales the sizes, rise and light range.
                float fs = Mathf.Max(0.01f, rig.transform.lossyScale.x);
                bool spark = Kinds[i] == "spark";
                ParticleSystem ps = FefParticles.Make(rig.transform, Kinds[i], "ps");
                if (ps == null)
                {
                    // If no particle system can be made, the rig is removed and the emitter is not
                    // counted.
                    Destroy(rig);
                    continue;
                }
                var main = ps.main;
                Color c = Colors != null && i < Colors.Length ? Colors[i] : new Color();
                main.startColor = c.a > 0 ? new ParticleSystem.MinMaxGradient(c * 0.8f, c) : (spark
                    ? new ParticleSystem.MinMaxGradient(new Color(1.0f, 0.55f, 0.15f), new Color(1.0f, 0.8f, 0.35f))
                    : new ParticleSystem.MinMaxGradient(new Color(1.0f, 0.42f, 0.12f), new Color(1.0f, 0.7f, 0.28f)));
                main.startLifetime = new ParticleSystem.MinMaxCurve(Lives[i] * 0.7f, Lives[i] * 1.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(Sizes[i] * fs * 0.6f, Sizes[i] * fs * 1.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0, spark ? Rises[i] * fs * 0.3f : Rises[i] * fs * 0.1f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0, 360 * Mathf.Deg2Rad);
                // Enough particles for the rate over a long lifetime, at least six.
                main.maxParticles = Mathf.Max(6, Mathf.CeilToInt(Rates[i] * Lives[i] * 1.6f));
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                // The rise is spread over the lifetime: rise 1 at life 0.5 climbs 2 per second.
                // Life is floored at 0.1.
                float rise = Rises[i] * fs / Mathf.Max(0.1f, Lives[i]);
                vel.x = new ParticleSystem.MinMaxCurve(0, 0);
                vel.z = new ParticleSystem.MinMaxCurve(0, 0);
                vel.y = new ParticleSystem.MinMaxCurve(rise * 0.6f, rise * 1.1f);

                var emit = ps.emission;
                emit.rateOverTime = Rates[i];
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = Boxes[i];
                shape.randomDirectionAmount = spark ? 1.0f : 0.2f;

                FefParticles.FadeInOut(ps, spark ? 0.5f : 0.15f);
                ps.Play();

                if (Lights[i] > 0)
                {
                    GameObject lgt = new GameObject("light");
                    lgt.transform.SetParent(rig.transform, false);
                    Light light = lgt.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = c.a > 0 ? new Color(c.r, c.g, c.b) : new Color(1.0f, 0.5f, 0.18f);
                    light.intensity = 1.2f;
                    // The light range uses the same rig scale as the particles.
                    light.range = Lights[i] * fs;
                    light.shadows = LightShadows.None;
                    FefFxLight link = lgt.AddComponent<FefFxLight>();
                    link.L = light;
                    link.Base = 1.2f;
                    link.Flicker = 0.35f;
                }
                ++Built;
            }
        }
    }
}
