/*
 * Gates a set of optional ranger, cleric and paladin rules behind one admin config switch, and
 * builds magic effects from particle materials already loaded in the game. FefOptionalFeatures
 * answers rule queries from the player's class and level, and Adjust edits the list of usable
 * class features, adding Harness and PrimalAwareness as use callbacks that spend named resources.
 * FefParticles scans prefabs and items once, keeps the best-scoring billboard material per kind,
 * and Make and FadeInOut build new emitters from those templates. FefFxLight changes a light's
 * intensity every frame.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Tasha's optional class features - an admin-only switch. Deft Explorer
    // broadens the ranger's Expertise to Survival and adds roving bonuses;
    // Harness Divine Power lets a cleric or paladin spend Channel Divinity
    // to win back a spent slot. Off, every rule plays exactly as before.
    public static class FefOptionalFeatures
    {
        /// <summary>
        /// Stays null until Init binds it, so every rule query reads as off before then.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        public static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Must run before any feature check can return true; the entry lives under the "2 House
        /// Rules" section and defaults to false.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Under the House Rules section itself: admins can turn the
            // optional class features on or off from their game client.
            Enabled = cfg.Bind("2 House Rules", "OptionalClassFeatures", false,
                FairyRacePlugin.AdminOnly(
                    "Tasha's optional class features: the ranger's Deft Explorer and " +
                    "Primal Awareness, and Harness Divine Power for clerics and " +
                    "paladins."));
        }

        /// <summary>
        /// Used both as the feature Id and as the resource name spent by TrySpendResource, so the
        /// per-rest counter and the feature entry share one key.
        /// </summary>
        public const string PrimalUsed = "PrimalAwareness";

        private static bool Ranger(Player p)
        {
            // An exact, case-sensitive string comparison against the class name.
            return PlayerClass.Get(p) == "Ranger";
        }

        // Deft Explorer - from 1st level: Expertise applies to Survival.
        public static bool DeftExplorer(Player p)
        {
            // Every Deft Explorer query passes through here, so turning the switch off disables
            // Canny, Roving and Tireless together.
            return On && p != null && Ranger(p);
        }

        // Canny: Expertise in Survival.
        public static bool Canny(Player p, Skill s)
        {
            // True only for the Survival skill; every other skill returns false even for a ranger.
            return s == Skill.Survival && DeftExplorer(p);
        }

        // Roving, lvl 6: a walking speed bonus and a swim speed bonus.
        public static float RovingBonus(Player p)
        {
            // Both Roving values are plain numbers (0.17 and 0.5) from level 6 on and 0 below it
            // or when the feature is off; callers decide how they scale speed.
            return DeftExplorer(p) && PlayerLevel.Level(p) >= 6 ? 0.17f : 0f;
        }
        public static float RovingSwim(Player p)
        {
            return DeftExplorer(p) && PlayerLevel.Level(p) >= 6 ? 0.5f : 0f;
        }

        // Tireless, lvl 10: a short rest removes one level of exhaustion.
        public static string OnShortRest(Player p)
        {
            // A null return means there is nothing to report, either because the rule does not
            // apply or because there was no exhaustion to remove.
            if (!DeftExplorer(p) || PlayerLevel.Level(p) < 10)
            {
                return null;
            }
            int ex = FefExhaustion.Level(p);
            // At zero exhaustion nothing changes; otherwise exactly one level comes off, e.g. 3
            // becomes 2.
            if (ex <= 0)
            {
                return null;
            }
            FefExhaustion.Set(p, ex - 1, "Tireless");
            return "Tireless: the rest eases your exhaustion.";
        }

        // Primal Awareness (lvl 3) replaces Primeval Awareness: free, once
        // per long rest, and it shows you beasts by map pin.
        public static void Adjust(Player p, List<FefClassFeatures.Feature> r)
        {
            // Epic Boon - Spell Recall: once per long rest, a spent slot of
            // 4th level or lower comes back.
            if (p != null && FefEpicBoons.Has(p, "Spell Recall"))
            {
                // Spell Recall is added whenever the player holds the boon, even with the optional
                // features switched off, because this block runs before the On check.
                r.Add(new FefClassFeatures.Feature
                {
                    Id = "SpellRecall", Name = "Spell Recall",
                    Text = "Epic Boon: once per long rest, a spent slot of 4th level or lower comes back.",
                    Use = FefEpicBoons.Recall
                });
            }
            if (!On || p == null)
            {
                return;
            }
            string cls = PlayerClass.Get(p);
            int level = PlayerLevel.Level(p);
            if (cls == "Ranger" && level >= 3)
            {
                // The old feature is removed before the new one is added, so a ranger of level 3
                // or higher never lists both.
                r.RemoveAll(f => f.Id == "PrimevalAwareness");
                r.Add(new FefClassFeatures.Feature
                {
                    Id = PrimalUsed, Name = "Primal Awareness",
                    Text = "Once per long rest, free: sense the beasts within 150 m (map pins for a minute).",
                    Use = PrimalAwareness
                });
            }
            // Clerics qualify from level 2 and paladins from level 3.
            if ((cls == "Cleric" && level >= 2) || (cls == "Paladin" && level >= 3))
            {
                // The slot ceiling in the text is computed when the list is built, so it reflects
                // the proficiency bonus at that moment.
                r.Add(new FefClassFeatures.Feature
                {
                    Id = "HarnessDivinePower", Name = "Harness Divine Power",
                    Text = "Channel Divinity: regain a spell slot of up to level " + HarnessLevel(p) + ".",
                    Use = Harness
                });
            }
        }

        // Prof bonus halved, up: 3 -> 2, 4-5 -> 3, 6-8 -> 4.
        public static int HarnessLevel(Player p)
        {
            // Integer division of bonus plus one rounds half up: bonus 2 gives 1, 3 gives 2, 4
            // gives 2, 5 gives 3, 6 gives 3. Max keeps the result at least 1 for a bonus of 0 or
            // less.
            return Mathf.Max(1, (FifthEd.ProficiencyBonus(p) + 1) / 2);
        }

        /// <summary>
        /// Counters for successful uses; they only increase in the shown code and are never reset
        /// here.
        /// </summary>
        public static int Harnessed;
        public static int Primal;

        public static bool Harness(Player p)
        {
            // Channel Divinity is spent before it is known whether a slot can be regained, and
            // given back when none is.
            if (!FifthEd.TrySpendResource(p, "ChannelDivinity", 1))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No Channel Divinity left - rest first."));
                return false;
            }
            // RegainSlot receives the highest slot level that may come back; the outcome decides
            // whether the spent charge is kept or refunded.
            bool done = FifthEd.RegainSlot(p, HarnessLevel(p));
            if (done)
            {
                Harnessed++;
            }
            else
            {
                // Refunds the charge spent above, so a failed attempt costs nothing.
                FefClassFeatures20.Give(p, "ChannelDivinity", 1);
            }
            p.Message(MessageHud.MessageType.Center, FefLoc.L(done
                ? "Harness Divine Power: divine power floods back - a spell slot returns."
                : "Harness Divine Power: you have no spent slot to regain."));
            // The caller learns true only when a slot was actually regained.
            return done;
        }

        public static bool PrimalAwareness(Player p)
        {
            // Once per long rest.
            if (!FifthEd.TrySpendResource(p, PrimalUsed, 1))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You've used Primal Awareness - it returns with a long rest."));
                return false;
            }
            int found = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() ||
                    Vector3.Distance(c.transform.position, p.transform.position) > 150f)
                {
                    continue;
                }
                FefProfile d = FefCreatures.Of(c);
                // Creatures without a profile are skipped along with any that are not beasts.
                if (d == null || d.Type != CreatureType.Beast)
                {
                    continue;
                }
                found++;
                // Each beast gets its own pin lasting 60 seconds, matching the minute promised in
                // the feature text.
                FefVisuals.TempPin(c.transform.position, "Beast", 60f);
            }
            Primal++;
            // The count is pluralised: 1 gives "1 beast", 3 gives "3 beasts".
            p.Message(MessageHud.MessageType.Center, FefLoc.L(found == 0
                ? "Primal Awareness: no beasts stir nearby."
                : "Primal Awareness: " + found + " beast" + (found == 1 ? "" : "s") + " within 150 m."));
            return true;
        }
    }

    // Magic VFX: harvest the game's own particle materials and play them on
    // our own GameObjects.
    public static class FefParticles
    {
        /// <summary>
        /// A harvested material plus the flipbook settings copied from its source emitter. TX and
        /// TY default to 1, and the frame fields only matter when Sheet is true.
        /// </summary>
        public class Tpl { public Material Mat; public string From; public bool Sheet; public int TX = 1, TY = 1; public ParticleSystem.MinMaxCurve Frame; public ParticleSystem.MinMaxCurve StartFrame; public ParticleSystemAnimationType Anim; }
        /// <summary>
        /// Null until the first Scan; once set it is never rebuilt, so a scan that runs before the
        /// scene and item databases exist leaves it empty for the session.
        /// </summary>
        private static Dictionary<string, Tpl> s_tpl;
        // "smoke": mist and fog puffs.
        // "glow": soft star/spark motes.
        // "flame": a body of fire.
        public static readonly string[] Kinds = { "flame", "glow", "smoke" };

        // Reporting per kind shows which materials were actually harvested.
        public static string Report()
        {
            Scan();
            List<string> parts = new List<string>();
            foreach (string k in Kinds)
            {
                Tpl t;
                // Kinds without a harvested material are reported as "none".
                parts.Add(k + "=" + (s_tpl.TryGetValue(k, out t) && t != null ? t.From : "none"));
            }
            return string.Join(", ", parts.ToArray());
        }

        // A "glow" fallback keeps an effect alive on a stripped-down install.
        public static Tpl Get(string kind)
        {
            Scan();
            Tpl t;
            if (s_tpl.TryGetValue(kind, out t) && t != null)
            {
                return t;
            }
            // A missing kind falls back in this order, e.g. Get("smoke") with no smoke template
            // returns glow, then flame. It returns null only when nothing was harvested at all.
            foreach (string alt in new string[] { "glow", "spark", "flame", "smoke" })
            {
                if (s_tpl.TryGetValue(alt, out t) && t != null)
                {
                    return t;
                }
            }
            return null;
        }

        // Scores how well a lower-cased particle/material/texture name fits
        // a kind; 0 rules it out.
        private static int Score(string kind, string nm)
        {
            bool smoke = nm.Contains("smoke");
            bool fire = nm.Contains("fire") || nm.Contains("flame");
            // Because && binds tighter than ||, the glow condition only qualifies "snow": snow
            // names stay usable for glow, while every other listed word rules a name out for all
            // kinds.
            if (nm.Contains("decal") || nm.Contains("splat") || nm.Contains("trail") || nm.Contains("distort") || nm.Contains("blood") || nm.Contains("water") || nm.Contains("rain") || nm.Contains("leaf") || nm.Contains("snow") && kind != "glow")
            {
                return 0;
            }
            // Scores add up across keywords, e.g. "torch_fire_flame" scores 3 + 2 + 1 = 6 for
            // flame and 0 for glow, because glow rejects anything containing fire.
            int score = 0;
            switch (kind)
            {
                case "flame":
                    // Flame rejects spark, ember and ash names as well as smoke, so the body of
                    // fire does not pick up debris sprites.
                    if (smoke || nm.Contains("spark") || nm.Contains("ember") || nm.Contains("ash"))
                    {
                        return 0;  // a puff of smoke is not flame
                    }
                    if (nm.Contains("flame"))
                    {
                        score += 3;
                    }
                    if (nm.Contains("fire"))
                    {
                        score += 2;
                    }
                    if (nm.Contains("torch"))
                    {
                        ++score;
                    }
                    break;
                case "spark":
                    if (smoke)
                    {
                        return 0;
                    }
                    if (nm.Contains("spark"))
                    {
                        score += 3;
                    }
                    if (nm.Contains("ember"))
                    {
                        score += 2;
                    }
                    break;
                case "glow":
                    if (smoke || fire)
                    {
                        return 0;
                    }
                    // For example, "soft_glow" scores 3 + 1 = 4, and "light_dot" scores 2 + 1 = 3.
                    if (nm.Contains("glow"))
                    {
                        score += 3;
                    }
                    if (nm.Contains("flare"))
                    {
                        score += 2;
                    }
                    if (nm.Contains("dot"))
                    {
                        score += 2;
                    }
                    if (nm.Contains("soft"))
                    {
                        ++score;
                    }
                    if (nm.Contains("light"))
                    {
                        ++score;
                    }
                    break;
                case "smoke":
                    if (fire)
                    {
                        return 0;
                    }
                    // For example, "smoke_mist" scores 3 + 2 = 5, while "fire_smoke" is rejected
                    // by the fire check above.
                    if (smoke)
                    {
                        score += 3;
                    }
                    if (nm.Contains("mist"))
                    {
                        score += 2;
                    }
                    if (nm.Contains("fog"))
                    {
                        ++score;
                    }
                    break;
            }
            return score;
        }

        private static void Scan()
        {
            if (s_tpl != null)
            {
                return;
            }
            // Maps each kind to its highest score so far and the template that earned it.
            Dictionary<string, KeyValuePair<int, Tpl>> best = new Dictionary<string, KeyValuePair<int, Tpl>>();
            // Each material is scored only once, from the first particle system found using it,
            // even if a later system has a better-matching name.
            HashSet<Material> seen = new HashSet<Material>();
            List<GameObject> roots = new List<GameObject>();
            if (ZNetScene.instance != null)
            {
                roots.AddRange(ZNetScene.instance.m_prefabs);
            }
            if (ObjectDB.instance != null)
            {
                roots.AddRange(ObjectDB.instance.m_items);
            }
            foreach (GameObject root in roots)
            {
                if (root == null)
                {
                    continue;
                }
                ParticleSystem[] systems;
                // A root whose components cannot be read is skipped rather than aborting the whole
                // scan.
                try { systems = root.GetComponentsInChildren<ParticleSystem>(true); }
                catch { continue; }
                foreach (ParticleSystem ps in systems)
                {
                    ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                    if (r == null || r.renderMode != ParticleSystemRenderMode.Billboard)
                    {
                        continue;  // mesh/stretched/horizontal renderers have no sprite
                    }
                    Material mat = r.sharedMaterial;
                    if (mat == null || mat.shader == null || !seen.Add(mat))
                    {
                        continue;
                    }
                    // The texture name counts too.
                    string nm = (ps.name + " " + mat.name + " " + (mat.mainTexture != null ? mat.mainTexture.name : "")).ToLowerInvariant();
                    foreach (string kind in Kinds)
                    {
                        int score = Score(kind, nm);
                        if (score <= 0)
                        {
                            continue;
                        }
                        KeyValuePair<int, Tpl> cur;
                        // Only a strictly higher score replaces the current best; on a tie the
                        // earlier find stays.
                        if (best.TryGetValue(kind, out cur) && cur.Key >= score)
                        {
                            continue;
                        }
                        ParticleSystem.TextureSheetAnimationModule sheets = ps.textureSheetAnimation;
                        Tpl t = new Tpl
                        {
                            Mat = mat,
                            From = root.name + "/" + ps.name + " (" + mat.name + ")"
                        };
                        // A sprite sheet flipbook is playback state on the
                        // emitter, not on the material - a clone must copy
                        // the module or it draws the whole sheet per particle.
                        if (sheets.enabled && sheets.mode == ParticleSystemAnimationMode.Grid && sheets.numTilesX * sheets.numTilesY > 1)
                        {
                            // The grid layout and frame curves are copied so Make can rebuild the
                            // same flipbook on a new emitter.
                            t.Sheet = true;
                            t.TX = sheets.numTilesX;
                            t.TY = sheets.numTilesY;
                            t.Frame = sheets.frameOverTime;
                            t.StartFrame = sheets.startFrame;
                            t.Anim = sheets.animation;
                        }
                        best[kind] = new KeyValuePair<int, Tpl>(score, t);
                    }
                }
            }
            // Built after the loop, so s_tpl ends up as a dictionary even when nothing scored, and
            // later calls skip the scan.
            s_tpl = new Dictionary<string, Tpl>();
            foreach (KeyValuePair<string, KeyValuePair<int, Tpl>> kv in best)
            {
                s_tpl[kv.Key] = kv.Value.Value;
            }
            // Logs the same per-kind summary Report returns, once per session.
            Jotunn.Logger.LogInfo("FefParticles: " + string.Join(", ", new List<string>(Kinds).ConvertAll(delegate(string k)
            {
                Tpl tt;
                return k + "=" + (s_tpl.TryGetValue(k, out tt) ? tt.From : "none");
            }).ToArray()));
        }

        // Billboard by default (a "glow" orb stays round); "spark" is a
        // stretched streak along its velocity.
        public static ParticleSystem Make(Transform parent, string kind, string name)
        {
            // "spark" has no template of its own and borrows the glow material; only its renderer
            // mode differs.
            Tpl t = Get(kind == "spark" ? "glow" : kind);
            if (t == null || parent == null)
            {
                return null;
            }
            GameObject go = new GameObject(name);
            // Passing false keeps the local transform at its defaults, so the effect sits at the
            // parent's origin.
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;  // same layer as the parent
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared right away; callers must configure it and call
            // Play themselves.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = t.Mat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            if (kind == "spark")
            {
                // Stretch mode draws each particle as a streak whose length grows with speed, set
                // by lengthScale and velocityScale.
                psr.renderMode = ParticleSystemRenderMode.Stretch;
                psr.lengthScale = 1.2f;
                psr.velocityScale = 0.06f;
            }
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // Without the copied module a flipbook material would draw the whole sheet on every
            // particle.
            if (t.Sheet)
            {
                ParticleSystem.TextureSheetAnimationModule sheets = ps.textureSheetAnimation;
                sheets.enabled = true;
                sheets.mode = ParticleSystemAnimationMode.Grid;
                sheets.numTilesX = t.TX;
                sheets.numTilesY = t.TY;
                sheets.animation = t.Anim;
                sheets.frameOverTime = t.Frame;
                sheets.startFrame = t.StartFrame;
            }
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            // World simulation leaves emitted particles where they spawned when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // At most 200 particles are alive at once per effect.
            main.maxParticles = 200;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A box one tenth of the parent's shape scale, so particles start close together.
            shape.scale = Vector3.one * 0.1f;
            return ps;
        }

        /// <summary>
        /// Alpha rises from 0 to full by 15% of each particle's life and falls back to 0 at death;
        /// size shrinks linearly from 1 to shrinkTo, 0.4 by default.
        /// </summary>
        public static void FadeInOut(ParticleSystem ps, float shrinkTo = 0.4f)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, shrinkTo));
        }
    }

    // Flicker: a light that pretends to be a flame.
    public class FefFxLight : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned by whoever adds the component; while it is null, Update does nothing.
        /// </summary>
        public Light L;
        public float Base = 1f;
        public float Flicker;   // proportional noise, for idle glows
        public bool Crackle;    // random spark pops instead of smooth noise
        private float m_seed;
        /// <summary>
        /// A random offset per instance, so several lights in one scene do not flicker in step.
        /// </summary>
        private void Awake() { m_seed = UnityEngine.Random.value * 100f; }
        private void Update()
        {
            if (L == null)
            {
                return;
            }
            // Perlin noise wobbles smoothly like a flame; Crackle pops at random.
            float t = Time.time * 9f + m_seed;
            // Crackle rerolls every frame: about a quarter of frames get a random 0.6 to 1.4, and
            // the rest drop to 0.1. Otherwise Perlin noise centred on 0.5 gives roughly 1 ±
            // Flicker, e.g. Flicker 0.3 gives 0.7 to 1.3.
            float f = Crackle
                ? (UnityEngine.Random.value < 0.25f ? UnityEngine.Random.Range(0.6f, 1.4f) : 0.1f)
                : 1f + Flicker * (Mathf.PerlinNoise(t, m_seed) - 0.5f) * 2f;
            // Clamped at zero, because a Flicker above 1 could otherwise push the intensity
            // negative.
            L.intensity = Mathf.Max(0f, Base * f);
        }
    }
}
