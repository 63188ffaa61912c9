/*
 * Finds particle materials in the running game and uses them to build new emitters. On first use,
 * Scan walks every registered prefab and item, scores each billboard emitter's material against
 * each effect kind by name words, and caches the best template per kind. Get and Report read that
 * cache, and Make builds a stopped child emitter from a template for the caller to configure and
 * play. FadeInOut adds a shared alpha and size curve to such an emitter. FefFxLight varies a
 * light's intensity every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// Particle emitters for spell and creature effects, drawn with materials the running game
    /// already uses.
    public static class FefParticles
    {
        // Effect kind -> whatever the running game already draws that way.
        public static readonly string[] Kinds = { "flame", "glow", "smoke" };

        /// <summary>
        /// Triggers the scan if needed, then lists each kind with the emitter it came from, or
        /// "none".
        /// </summary>
        public static string Report()
        {
            Scan();
            var lst = new System.Collections.Generic.List<string>();
            foreach (var k in Kinds)
                lst.Add(k + "=" + (s_tpl.TryGetValue(k, out var t) && t != null ? t.From : "none"));
            return string.Join(", ", lst.ToArray());
        }

        /// <summary>
        /// Tries the exact kind first, then falls back in the order glow, spark, flame, smoke.
        /// Returns null only when the scan found nothing usable at all.
        /// </summary>
        public static FefParticles.Tpl Get(string kind)
        {
            Scan();
            if (s_tpl.TryGetValue(kind, out var t) && t != null) return t;
            foreach (var k in new[] { "glow", "spark", "flame", "smoke" })
                if (s_tpl.TryGetValue(k, out t) && t != null) return t;
            return null;
        }

        // ---- discovery ----
        // Materials are taken from billboard emitters in the game's own prefabs and items, scored by
        // the words in the emitter, material and texture names.
        static int Score(string kind, string nm)
        {
            // nm is already lowercased by Scan. The exclusions below return 0 for every kind,
            // except snow, which is still allowed for glow.
            bool smokey = nm.Contains("smoke"), firey = nm.Contains("fire") || nm.Contains("flame");
            // names that never make a usable effect of any kind
            if (nm.Contains("decal") || nm.Contains("splat") || nm.Contains("trail") || nm.Contains("distort")
                || ((nm.Contains("blood") || nm.Contains("water") || nm.Contains("rain") || nm.Contains("leaf")
                     || (nm.Contains("snow") && kind != "glow"))))
                return 0;
            // Each word adds independently. For example, "torch_fire flame" scores 3+2+1 = 6 as
            // flame, but 0 as glow because it is firey.
            int s = 0;
            switch (kind)
            {
                // orange light - torches
                case "flame":
                    if (smokey || nm.Contains("spark") || nm.Contains("ember") || nm.Contains("ash")) return 0;
                    // These are separate ifs on one line, not an else chain, so all three words
                    // can add up.
                    if (nm.Contains("flame")) s += 3; if (nm.Contains("fire")) s += 2; if (nm.Contains("torch")) s += 1;
                    break;
                // bright specks - stars, magic sparkles
                case "spark":
                    if (smokey) return 0;
                    if (nm.Contains("spark")) s += 3; if (nm.Contains("ember")) s += 2;
                    break;
                // soft light
                case "glow":
                    if (smokey || firey) return 0;
                    if (nm.Contains("glow")) s += 3; if (nm.Contains("flare")) s += 2; if (nm.Contains("dot")) s += 2;
                    if (nm.Contains("soft")) s += 1; if (nm.Contains("light")) s += 1;
                    break;
                // smoke / dark
                case "smoke":
                    if (firey) return 0;
                    if (smokey) s += 3; if (nm.Contains("mist")) s += 2; if (nm.Contains("fog")) s += 1;
                    break;
            }
            return s;
        }

        /// <summary>
        /// Builds the table on the first call only; every later call returns at once and reuses
        /// what this first pass found.
        /// </summary>
        static void Scan()
        {
            if (s_tpl != null) return;
            var best = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.KeyValuePair<int, Tpl>>();
            var seen = new System.Collections.Generic.HashSet<Material>();
            var pickup = new System.Collections.Generic.List<GameObject>();
            if (ZNetScene.instance != null) pickup.AddRange(ZNetScene.instance.m_prefabs);
            if (ObjectDB.instance != null) pickup.AddRange(ObjectDB.instance.m_items);
            foreach (var root in pickup)
            {
                if (root == null) continue;
                // a prefab that fails to report its particle systems costs one skipped root, not the scan.
                System.Collections.Generic.IEnumerable<ParticleSystem> ps;
                // The enumeration is materialized inside the try, so a failure here skips just
                // this root.
                try { ps = root.GetComponentsInChildren<ParticleSystem>(true); } catch { continue; }
                foreach (var p in ps)
                {
                    var pr = p.GetComponent<ParticleSystemRenderer>();
                    if (pr == null || pr.renderMode != ParticleSystemRenderMode.Billboard) continue;
                    var m = pr.sharedMaterial;
                    // A material shared by many emitters is scored once, from the first emitter
                    // met. Its name and sheet settings come from that emitter.
                    if (m == null || m.shader == null || !seen.Add(m)) continue;
                    string nm = (p.name + " " + m.name + " " + (m.mainTexture ? m.mainTexture.name : "")).ToLowerInvariant();
                    foreach (var k in Kinds)
                    {
                        int sc = Score(k, nm);
                        if (sc <= 0) continue;
                        // A kind is only replaced by a strictly higher score, so on a tie the
                        // first emitter found keeps it.
                        if (best.TryGetValue(k, out var cur) && cur.Key >= sc) continue;
                        var sheet = p.textureSheetAnimation;
                        var t = new Tpl { Mat = m, From = root.name + "/" + p.name + " (" + m.name + ")" };
                        // Sheet settings are copied only for grid animations with more than one
                        // tile, for example 4×4 = 16 frames. A single-tile sheet is treated as a
                        // plain texture.
                        if (sheet.enabled && sheet.mode == ParticleSystemAnimationMode.Grid
                            && sheet.numTilesX * sheet.numTilesY > 1)
                        { t.Sheet = true; t.TX = sheet.numTilesX; t.TY = sheet.numTilesY; t.Frame = sheet.frameOverTime;
                          t.StartFrame = sheet.startFrame; t.Anim = sheet.animation; }
                        best[k] = new System.Collections.Generic.KeyValuePair<int, Tpl>(sc, t);
                    }
                }
            }
            s_tpl = new System.Collections.Generic.Dictionary<string, Tpl>();
            // Keeps the templates and drops the scores used to pick them.
            foreach (var k in best) s_tpl[k.Key] = k.Value.Value;
            Jotunn.Logger.LogInfo("FefParticles: " + string.Join(", ", new System.Collections.Generic.List<string>(Kinds)
                .ConvertAll(k => k + "=" + (s_tpl.TryGetValue(k, out var t) ? t.From : "none")).ToArray()));
        }
        static System.Collections.Generic.Dictionary<string, Tpl> s_tpl;

        /// <summary>
        /// One child emitter of the requested kind, drawn exactly the way the game draws that kind. The caller
        /// still owns the emitter's life and must stop-with-clear it on cast end - a shared game material
        /// emitting forever would outlive whatever summoned it.
        /// </summary>
        public static ParticleSystem Make(Transform parent, string kind, string name)
        {
            // Kinds has no "spark" entry, so a spark emitter borrows the glow material and differs
            // only in its renderer settings below.
            var tpl = Get(kind == "spark" ? "glow" : kind);
            if (tpl == null || parent == null) return null;

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once so nothing emits before the caller has finished
            // configuring and plays it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = tpl.Mat;
            // Billboard matches how the source emitters drew the material, since the scan only
            // took billboard renderers.
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            if (kind == "spark")
            {
                // Streaks instead of discs: a star is a star.
                pr.renderMode = ParticleSystemRenderMode.Stretch;
                pr.lengthScale = 1.2f;
                pr.velocityScale = 0.06f;
            }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            if (tpl.Sheet)
            {
                var s = ps.textureSheetAnimation;
                s.enabled = true;
                s.mode = ParticleSystemAnimationMode.Grid;
                s.numTilesX = tpl.TX; s.numTilesY = tpl.TY;
                s.animation = tpl.Anim; s.frameOverTime = tpl.Frame; s.startFrame = tpl.StartFrame;
            }

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space leaves emitted particles where they were born when the parent moves.
            // Shape scaling lets the parent's scale affect only the emitter box.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 200;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 0.1-unit box, so particles start from a small volume at the parent's origin.
            shape.scale = Vector3.one * 0.1f;
            return ps;
        }

        /// Fade in, hold, fade out - the shape every tiny spell effect shares.
        public static void FadeInOut(ParticleSystem ps, float shrinkTo = 0.4f)
        {
            // Alpha rises from 0 to 1 over the first 15% of a particle's life, then falls linearly
            // to 0 at its end. Colour stays white, so the material's own tint shows.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier runs linearly from 1 to shrinkTo. With the default 0.4, a
            // particle halfway through its life is at 0.7 of its start size.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, shrinkTo));
        }
        /// <summary>
        /// TX and TY default to 1, so an unsheeted template describes a single tile.
        /// </summary>
        public class Tpl { public Material Mat; public string From;
            public bool Sheet; public int TX = 1, TY = 1;
            public ParticleSystem.MinMaxCurve Frame, StartFrame;
            public ParticleSystemAnimationType Anim; }
    }

    /// A light that flickers around its base intensity.
    public class FefFxLight : MonoBehaviour
    {
        public Light L;
        public float Flicker;
        public bool Crackle;     // a 25% chance each frame to flare to 0.6-1.4x, otherwise a 0.1x dead flicker
        public float Base = 1f;

        float m_seed;
        /// <summary>
        /// A random per-light offset into the noise, so lights created together do not flicker in
        /// step.
        /// </summary>
        void Awake() => m_seed = Random.value * 100f;

        void Update()
        {
            if (L == null) return;
            // Advances along the Perlin noise at 9 units per second.
            float t = Time.time * 9f + m_seed;
            // The smooth branch gives roughly 1 ± Flicker; with Flicker 0.3 the multiplier moves
            // between about 0.7 and 1.3. Crackle ignores Flicker and the noise and picks a value
            // at random each frame.
            float noise = Crackle
                ? (Random.value < 0.25f ? Random.Range(0.6f, 1.4f) : 0.1f)
                : (1f + Flicker * (Mathf.PerlinNoise(t, m_seed) - 0.5f) * 2f);
            // Clamped at 0, so a Flicker above 1 or a negative Base cannot give a negative
            // intensity.
            L.intensity = Mathf.Max(0f, Base * noise);
        }

    }
}
