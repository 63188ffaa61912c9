using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace
{
    // --- Part positioner: keeps a part placed at a bone ----------------------
    // Each part follows a bone through a local offset matrix, re-placed every
    // LateUpdate (after animation) so it lands on the posed bone.
    public class FefCreaturePart : MonoBehaviour
    {
        public Transform Bone;
        public string BoneName;
        public Matrix4x4 Offset = Matrix4x4.identity;

        void LateUpdate()
        {
            // Once placed, a part may skip re-placement on frames the level-of-detail check
            // rejects; the first placement is never skipped.
            if (m_placed && FefPartLod.Skip(this, ref m_lod)) return;
            Place();
        }

        // Also called directly right after the part is created.
        public void Place()
        {
            if (Bone == null) return;
            // Set only once a bone exists, so a part with no bone keeps retrying every frame.
            m_placed = true;
            var w = Bone.localToWorldMatrix * Offset;
            Vector3 vx = w.GetColumn(0), vy = w.GetColumn(1), vz = w.GetColumn(2);
            transform.position = w.GetColumn(3);
            // Orientation from the offset matrix's forward and up axes; skipped
            // when either axis is degenerate.
            if (vz.sqrMagnitude > 1e-12f && vy.sqrMagnitude > 1e-12f)
                transform.rotation = Quaternion.LookRotation(vz, vy);
            // Carry the bone's uniform world scale, compensating for the
            // parent's scale, so effects stay proportional to the creature.
            Vector3 ps = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // Uniform scale is the mean length of the three basis columns, e.g. column lengths 2,
            // 2 and 2.3 give 2.1.
            float k = (vx.magnitude + vy.magnitude + vz.magnitude) / 3f;
            // Divides out the parent's scale, clamped to 1e-5, so a zero or negative parent scale
            // cannot divide by zero or flip the sign.
            transform.localScale = new Vector3(k / Mathf.Max(1e-5f, Mathf.Abs(ps.x)),
                k / Mathf.Max(1e-5f, Mathf.Abs(ps.y)), k / Mathf.Max(1e-5f, Mathf.Abs(ps.z)));
        }

        FefPartLod.State m_lod;
        bool m_placed;
    }

    // --- Creature fire: effects on creature bones ----------------------------
    // Each path names a bone under the creature; an effect is built under the
    // "Visual" child (or the creature itself) and kept on that bone by a
    // FefCreaturePart. Paths with no matching bone are skipped.
    public class FefCreatureFire : MonoBehaviour
    {
        public string[] Paths;
        public Matrix4x4[] Offsets;
        public Vector3[] Boxes;
        public string[] Kinds;    // "fire" | "spark"
        public float[] Rates;
        public float[] Sizes;
        public float[] Lives;
        public float[] Rises;
        public float[] Lights;
        public int Built;

        void Start()
        {
            try { Build(); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Creature fire on " + name + ": " + ex.Message); }
        }
        void Build()
        {
            if (Paths == null) return;
            var skin = transform.Find("Visual") ?? transform;
            for (int i = 0; i < Paths.Length; i++)
            {
                var bone = transform.Find(Paths[i]);
                if (bone == null) continue;
                var go = new GameObject("fef_cfire_" + i);
                go.layer = skin.gameObject.layer;
                go.transform.SetParent(skin, false);
                var pr = go.AddComponent<FefCreaturePart>();
                // Offsets and every other per-part array are indexed in step with Paths and must
                // be at least as long.
                pr.Bone = bone; pr.BoneName = bone.name; pr.Offset = Offsets[i];
                pr.Place();
                // sizes scale with the part's world scale
                float k = Mathf.Max(0.01f, go.transform.lossyScale.x);
                bool sp = Kinds[i] == "spark";
                var ps = FefParticles.Make(go.transform, Kinds[i], "ps");
                // An effect kind that yields no particle system drops the whole part, and Built is
                // not incremented.
                if (ps == null) { Destroy(go); continue; }
                var m = ps.main;
                m.startColor = sp
                    ? new ParticleSystem.MinMaxGradient(new Color(1f, .55f, .15f), new Color(1f, .8f, .35f))
                    : new ParticleSystem.MinMaxGradient(new Color(1f, .42f, .12f), new Color(1f, .7f, .28f));
                m.startLifetime = new ParticleSystem.MinMaxCurve(Lives[i] * .7f, Lives[i] * 1.2f);
                m.startSize = new ParticleSystem.MinMaxCurve(Sizes[i] * k * .6f, Sizes[i] * k * 1.2f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0, sp ? Rises[i] * k * .3f : Rises[i] * k * .1f);
                m.startRotation = new ParticleSystem.MinMaxCurve(0, 2 * Mathf.PI);
                // Capacity covers rate times lifetime with 60% headroom, e.g. rate 10 and life 2
                // gives 32, and never goes below 6.
                m.maxParticles = Mathf.Max(6, Mathf.CeilToInt(Rates[i] * Lives[i] * 1.6f));
                // world-space rise: upward no matter how the bone is oriented
                var vol = ps.velocityOverLifetime;
                vol.enabled = true; vol.space = ParticleSystemSimulationSpace.World;
                // Rise distance spread over lifetime gives speed; lifetime is floored at 0.1 so a
                // zero life cannot blow up the speed.
                float up = Rises[i] * k / Mathf.Max(0.1f, Lives[i]);
                vol.x = new ParticleSystem.MinMaxCurve(0, 0);
                vol.z = new ParticleSystem.MinMaxCurve(0, 0);
                vol.y = new ParticleSystem.MinMaxCurve(up * .6f, up * 1.1f);
                var em = ps.emission; em.rateOverTime = Rates[i];
                var shp = ps.shape; shp.shapeType = ParticleSystemShapeType.Box;
                shp.scale = Boxes[i]; shp.randomDirectionAmount = sp ? 1f : .2f;
                FefParticles.FadeInOut(ps, sp ? .5f : .15f);
                ps.Play();
                // A light is added only for a positive light value; its range scales with the part
                // like the particle sizes.
                if (Lights[i] > 0f)
                {
                    var lgo = new GameObject("light");
                    lgo.transform.SetParent(go.transform, false);
                    var L = lgo.AddComponent<Light>();
                    L.type = LightType.Point;
                    L.color = new Color(1f, .5f, .18f);
                    L.intensity = 1.2f; L.range = Lights[i] * k;
                    L.shadows = LightShadows.None;
                    var fl = lgo.AddComponent<FefFxLight>();
                    fl.L = L; fl.Base = 1.2f; fl.Flicker = .35f;
                }
                Built++;
            }
        }
    }
}
