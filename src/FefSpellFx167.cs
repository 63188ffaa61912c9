using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Spell visuals:
    ///  - Bursts: the hit effect for a damage type, scaled to the area's radius.
    ///  - Dancing Lights: four wisp copies around the caster — outdoors they
    ///    trail along with the player; indoors they keep a snug cluster and
    ///    only wobble a little.
    ///  - Spiritual Weapon: a held weapon model that hovers at the caster's
    ///    side and lunges at whatever the cast struck.
    /// </summary>
    public static class FefSpellFx167
    {
        // ---- radius-matched burst -------------------------------------------
        public const float VanillaBurstRadius = 2.5f;

        /// <summary>Last burst introspection (validation): count of scaled objects
        /// and the scale factor applied.</summary>
        public static int LastBurstObjects;
        /// <summary>
        /// These are overwritten on every Burst call. On an early return LastBurstScale keeps the
        /// previous value while LastBurstObjects stays 0.
        /// </summary>
        public static float LastBurstScale;

        /// <summary>
        /// Fire prefers the fireball prefab's hit effect and falls back to FefVisuals whenever that
        /// prefab, its Projectile or its effects are missing, or a lookup throws.
        /// </summary>
        public static EffectList BurstEffect(Dmg5 type)
        {
            // Fire borrows the goblin shaman fireball's hit effect.
            if (type == Dmg5.Fire)
            {
                try
                {
                    var prefab = PrefabManager.Instance.GetPrefab("GoblinShaman_projectile_fireball");
                    var proj = prefab != null ? prefab.GetComponent<Projectile>() : null;
                    if (proj != null && proj.m_hitEffects != null && proj.m_hitEffects.HasEffects())
                        return proj.m_hitEffects;
                }
                catch { }
            }
            return FefVisuals.HitEffects(type);
        }

        /// <summary>Clamped uniform scale: radius 2.5 -> x1, bigger areas get proportionally
        /// bigger bursts, capped at x3 so multi-enemy fire stays readable not blinding.</summary>
        public static float ScaleFor(float radius) => Mathf.Clamp(radius / VanillaBurstRadius, 0.75f, 3f);

        /// <summary>
        /// Burst never throws: failures are logged and the burst is skipped or left unscaled.
        /// </summary>
        public static void Burst(Vector3 pos, Dmg5 type, float radius)
        {
            LastBurstObjects = 0;
            var fx = BurstEffect(type);
            if (fx == null) return;
            // Example: radius 5 gives a 2x scale, radius 1 is clamped up to 0.75, and radius 10 is
            // capped at 3.
            float s = ScaleFor(radius);
            LastBurstScale = s;
            GameObject[] made;
            try { made = fx.Create(pos, Quaternion.identity, null, 1f, -1, ZDOID.None); }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefSpellFx167.Burst: " + e.Message); return; }
            if (made == null) return;
            foreach (var g in made)
            {
                if (g == null) continue;
                try
                {
                    // Scaling multiplies the existing scale, so a prefab whose root scale is not 1
                    // keeps its proportions.
                    g.transform.localScale *= s;
                    foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        // Without hierarchy scaling, particles would ignore the parent's transform
                        // scale and the burst would stay the original size.
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy; // particles follow the scaled transform
                    }
                    // Torch/fireball point lights are components not transforms.
                    foreach (var lt in g.GetComponentsInChildren<Light>(true)) lt.range *= s;
                    // Only objects scaled without an exception are counted.
                    LastBurstObjects++;
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("FefSpellFx167.Burst scale: " + e.Message); }
            }
        }

        // ---- Dancing Lights: 4 wisp copies -----------------------------------
        public const int DancingLightCount = 4;
        public const float DancingLightSeconds = 60f; // spell duration stand-in

        /// <summary>The wisp ball: a demister status effect's .m_ballPrefab, else the
        /// Demister item's equip effect ball, else the demister_ball prefab; null if none.</summary>
        public static GameObject WispBallPrefab()
        {
            try
            {
                if (ObjectDB.instance != null)
                {
                    foreach (var se in ObjectDB.instance.m_StatusEffects)
                    {
                        if (se is SE_Demister sd && sd.m_ballPrefab != null) return sd.m_ballPrefab;
                    }
                    var item = ObjectDB.instance.GetItemPrefab("Demister");
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData.m_shared.m_equipStatusEffect is SE_Demister sd2 && sd2.m_ballPrefab != null)
                        return sd2.m_ballPrefab;
                }
                if (ZNetScene.instance != null) return ZNetScene.instance.GetPrefab("demister_ball");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Dancing Lights: " + e.Message); }
            return null;
        }

        /// <summary>The player's active 4-light cloud, or null.</summary>
        public static FefDancingLights LightsOf(Player p)
        {
            // The lookup matches on the anchor transform, so at most one cloud per player is
            // expected; ToggleDancingLights keeps it that way.
            foreach (var d in FefDancingLights.Active)
                if (d != null && p != null && d.Anchor == p.transform) return d;
            return null;
        }

        /// <summary>Create the 4 wisps, or tear the cloud down if it's already up.
        /// Returns true when the cloud is now up.</summary>
        public static bool ToggleDancingLights(Player p)
        {
            // Casting again while a cloud is up removes it instead of stacking a second one.
            var existing = LightsOf(p);
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing.gameObject);
                return false;
            }
            var go = new GameObject("FEF_DancingLights");
            go.transform.position = p.transform.position;
            var comp = go.AddComponent<FefDancingLights>();
            comp.Anchor = p.transform;

            var ballPrefab = WispBallPrefab();
            // Records whether real wisp copies were available; when the prefab is missing, every
            // light falls back to a hand-made one.
            comp.RealWisplight = ballPrefab != null;
            for (int i = 0; i < DancingLightCount; i++)
            {
                GameObject w = null;
                if (ballPrefab != null)
                {
                    try { w = FefVisuals.VisualCopy(ballPrefab, p.GetCenterPoint() + p.transform.forward * .5f); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Dancing Lights copy: " + e.Message); }
                }
                // A failed copy of a single wisp also falls back, so the cloud always gets
                // DancingLightCount lights.
                if (w == null) w = HandMadeWisp(p.GetCenterPoint());
                w.name = "FEF_DancingLight" + i;
                // The true argument keeps world positions, so the wisps stay where they were
                // spawned rather than jumping to the parent's origin.
                w.transform.SetParent(go.transform, true);
                comp.Lights.Add(w);
            }
            // The timed destroy also removes the children, and OnDestroy takes the cloud out of
            // Active.
            UnityEngine.Object.Destroy(go, DancingLightSeconds);
            return true;
        }

        static GameObject HandMadeWisp(Vector3 at)
        {
            var go = new GameObject("FEF_DancingLight");
            go.transform.position = at;
            var li = go.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(1f, .92f, .7f);
            li.range = 6f;
            li.intensity = 1.5f;
            var vis = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            vis.transform.SetParent(go.transform, false);
            vis.transform.localScale = Vector3.one * .15f;
            var col = vis.GetComponent<Collider>();
            // The collider is removed so the little sphere can't block or push the player.
            if (col != null) UnityEngine.Object.Destroy(col);
            var mr = vis.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                // A property block tints this renderer without creating or changing a shared
                // material.
                var mpb = new MaterialPropertyBlock();
                mr.GetPropertyBlock(mpb);
                mpb.SetColor("_Color", li.color);
                mpb.SetColor("_EmissionColor", li.color * 2f);
                mr.SetPropertyBlock(mpb);
            }
            return go;
        }

        // ---- Spiritual Weapon: held hover weapon -----------------------------
        static readonly string[] SpiritualWeaponItems = new[] { "MaceIron", "MaceBronze", "Club" };

        /// <summary>Copy a weapon mesh and hover it at the caster's side
        /// with a small light, so the buff reads like a held spiritual weapon.
        /// Replaces any earlier one for this player and returns the new one.</summary>
        public static FefSpiritualWeaponFx ShowSpiritualWeapon(Player p, float seconds)
        {
            if (p == null) return null;
            var existing = SpiritualWeaponOf(p);
            // Destroy takes effect at frame end, so the old weapon stays in Active until then; it
            // is found first only if the caller looks again in that same frame.
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            GameObject model = null;
            try
            {
                foreach (var name in SpiritualWeaponItems)
                {
                    var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                    if (item == null) continue;
                    // The first item that exists and copies successfully is used; if none does,
                    // only the light is shown and HasModel is false.
                    model = FefVisuals.VisualCopy(item, p.transform.position + Vector3.up * 2f);
                    if (model != null) break;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Spiritual Weapon look: " + e.Message); }

            var go = new GameObject("FEF_SpiritualWeapon");
            go.transform.position = p.transform.position + Vector3.up * 2f;
            if (model != null)
            {
                model.transform.SetParent(go.transform, false);
                model.transform.localPosition = Vector3.zero;
                foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                {
                    var mpb = new MaterialPropertyBlock();
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_EmissionColor", new Color(1f, .85f, .4f) * 1.5f);
                    r.SetPropertyBlock(mpb);
                }
            }
            var li = go.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(1f, .9f, .55f);
            li.range = 4f;
            li.intensity = 1.6f;

            var comp = go.AddComponent<FefSpiritualWeaponFx>();
            comp.Anchor = p.transform;
            comp.HasModel = model != null;
            // Lifetime is at least 1 second, so a zero or negative duration still shows the weapon
            // briefly.
            UnityEngine.Object.Destroy(go, Mathf.Max(1f, seconds));
            return comp;
        }

        public static FefSpiritualWeaponFx SpiritualWeaponOf(Player p)
        {
            foreach (var s in FefSpiritualWeaponFx.Active)
                if (s != null && p != null && s.Anchor == p.transform) return s;
            return null;
        }

        /// <summary>Arc the weapon toward a struck target (no-op if none).</summary>
        public static void SpiritualWeaponStrike(Player p, Character target)
        {
            var s = SpiritualWeaponOf(p);
            // Strike only retargets the animation; calling it again mid-lunge restarts it from the
            // hold point.
            if (s != null && target != null) s.Strike(target.GetCenterPoint());
        }

        public static void EndSpiritualWeapon(Player p)
        {
            var s = SpiritualWeaponOf(p);
            if (s != null) UnityEngine.Object.Destroy(s.gameObject);
        }
    }

    /// <summary>Tracks up to four wisp copies around its anchor. Outdoors each light
    /// chases a jittered slot around the player and picks up the player's motion;
    /// indoors a raycast up flags a roof and the lights keep a snug cluster with
    /// only a small wobble.</summary>
    public class FefDancingLights : MonoBehaviour
    {
        public Transform Anchor;
        public readonly List<GameObject> Lights = new List<GameObject>();
        public bool RealWisplight;
        public static readonly List<FefDancingLights> Active = new List<FefDancingLights>();

        // Slot offsets around the player (local space): left, right, low-behind, high-behind.
        static readonly Vector3[] Outdoor = new[]
        {
            new Vector3(-0.9f, 2.1f, 0.5f), new Vector3(0.9f, 2.0f, 0.5f),
            new Vector3(-0.7f, 1.7f, -0.8f), new Vector3(0.7f, 2.3f, -0.8f)
        };

        Vector3[] _vel;
        float[] _phase;
        int _roofMask;
        bool _underRoof;
        float _roofCheckAt;
        Character _ch;

        /// <summary>
        /// Eight slots leave room beyond the four lights; Update stops at the smaller of the light
        /// count and 8.
        /// </summary>
        void Awake()
        {
            Active.Add(this);
            _vel = new Vector3[8];
            _phase = new float[8];
            // Random phases keep the lights' wobbles out of sync with one another.
            for (int i = 0; i < _phase.Length; i++) _phase[i] = UnityEngine.Random.Range(0f, 100f);
            _roofMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        }
        void OnDestroy() { Active.Remove(this); }

        // Indoor slots: snug overhead cluster that stays below a low ceiling.
        static readonly Vector3[] Indoor = new[]
        {
            new Vector3(-0.5f, 1.8f, 0.3f), new Vector3(0.5f, 1.8f, 0.3f),
            new Vector3(-0.4f, 1.6f, -0.4f), new Vector3(0.4f, 1.9f, -0.4f)
        };

        void Update()
        {
            // If the player is gone, the cloud removes itself.
            if (Anchor == null) { UnityEngine.Object.Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            // The roof is checked only every 0.5 seconds so that the raycast doesn't run every
            // frame.
            if (Time.time >= _roofCheckAt)
            {
                _roofCheckAt = Time.time + .5f;
                // A hit above — roof, floor-above-us, stone overhang — means indoors.
                _underRoof = Physics.Raycast(Anchor.position + Vector3.up * 1f, Vector3.up, 4f, _roofMask);
            }
            // Outdoors the lights pick up the player's own velocity so they keep pace.
            if (_ch == null) _ch = Anchor.GetComponent<Character>();
            Vector3 pv = _ch != null ? _ch.GetVelocity() : Vector3.zero;
            // Indoors the wobble is cut to 0.2 of its outdoor size: 0.1 m instead of 0.5 m.
            float calm = _underRoof ? .2f : 1f;
            for (int i = 0; i < Lights.Count && i < _vel.Length; i++)
            {
                var li = Lights[i];
                if (li == null) continue;
                var slots = _underRoof ? Indoor : Outdoor;
                Vector3 off = slots[i % slots.Length];
                float t = (Time.time + _phase[i]);
                Vector3 target = Anchor.position + Anchor.TransformVector(off)
                    + new Vector3(Mathf.Sin(t * 4f), Mathf.Sin(t * 2f), Mathf.Cos(t * 5f)) * calm * .5f;
                Vector3 pos = li.transform.position;
                // Snap to the slot when far away; otherwise cap the gap at 50.
                float d0 = Vector3.Distance(target, pos);
                // More than 100 m away, such as after a teleport, the light jumps straight to its
                // slot; between 50 and 100 m it is pulled in to exactly 50 m.
                if (d0 > 100f) pos = target;
                else if (d0 > 50f) pos = target - (target - pos).normalized * 50f;
                // Steering acceleration is 4 units per second toward the slot, and speed is capped
                // at 10.
                _vel[i] += (target - pos).normalized * 4f * dt;
                if (_vel[i].magnitude > 10f) _vel[i] = _vel[i].normalized * 10f;
                Vector3 follow = _underRoof ? Vector3.zero : pv; // hold station indoors; follow the player outdoors
                // A 10% damping per frame keeps the lights from orbiting forever; because it is
                // per frame, it damps harder at a high frame rate.
                _vel[i] -= _vel[i] * .1f;
                li.transform.position = pos + (_vel[i] + follow) * dt;
                li.transform.rotation *= Quaternion.Euler(1f, 0f, 0.5321f);
            }
        }
    }

    /// <summary>Spiritual Weapon's held model: hovers at the caster's side when at
    /// ease, lunges at the last struck target ~0.15s out / 0.45s back,
    /// then returns to hold station. Self-faced along its swing.</summary>
    public class FefSpiritualWeaponFx : MonoBehaviour
    {
        public Transform Anchor;
        public bool HasModel;
        readonly Vector3 _holdOffset = new Vector3(.8f, 2.1f, -.2f);
        Vector3 _strikeAt;
        /// <summary>
        /// Starting at -10 puts since well past Out+Back, so the weapon begins at rest in hold
        /// mode.
        /// </summary>
        float _strikeStart = -10f;
        const float Out = .15f, Back = .45f;
        public static readonly List<FefSpiritualWeaponFx> Active = new List<FefSpiritualWeaponFx>();

        void Awake() { Active.Add(this); }
        void OnDestroy() { Active.Remove(this); }

        public void Strike(Vector3 at) { _strikeAt = at; _strikeStart = Time.time; }

        void Update()
        {
            // If the caster is gone, the weapon removes itself.
            if (Anchor == null) { UnityEngine.Object.Destroy(gameObject); return; }
            float t = Time.time;
            // Hold point beside the caster plus a small bob, like it's floating beside you.
            Vector3 hold = Anchor.position + Anchor.TransformVector(_holdOffset)
                + Vector3.up * (Mathf.Sin(t * 2.2f) * 0.12f);
            float since = t - _strikeStart;
            Vector3 pos;
            if (since < Out)
            {
                // In the 0.15-second lunge the weapon moves to 0.6 m above the target's center
                // point; it then takes 0.45 seconds to return to the hold point.
                pos = Vector3.Lerp(hold, _strikeAt + Vector3.up * .6f, since / Out);
            }
            else if (since < Out + Back)
            {
                pos = Vector3.Lerp(_strikeAt + Vector3.up * .6f, hold, (since - Out) / Back);
            }
            else
            {
                // At rest the weapon eases toward the hold point, covering about 8 times the frame
                // time of the gap each frame, so any leftover offset smooths out.
                pos = Vector3.Lerp(transform.position, hold, Mathf.Clamp01(Time.deltaTime * 8f));
            }
            transform.position = pos;
            Quaternion rot;
            if (since < Out + Back)
            {
                // Point the weapon toward the target, tipping forward as it lunges.
                Vector3 aim = (_strikeAt - hold).sqrMagnitude > .01f ? (_strikeAt - hold).normalized : Anchor.forward;
                // The forward tip ramps from 0 to 90 degrees during the lunge and stays at 90
                // while the weapon returns.
                rot = Quaternion.LookRotation(aim) * Quaternion.Euler(90f * Mathf.Clamp01(since / Out), 0f, 0f);
            }
            else rot = Quaternion.Euler(0f, t * 60f, 15f); // idle hover-spin
            transform.rotation = rot;
        }
    }
}
