/*
 * Runs short-lived visual effects for creature signature attacks. FefSigLife keeps an effect
 * object at its anchor each frame and calls a per-frame tick. After Duration it stops emission,
 * fades the lights and destroys the object. FefStoneLook gives an object's renderers a grey stone
 * look through property blocks for a set time, then puts back the blocks it saved. Two Harmony
 * postfixes hand successful non-player Attack.Start calls to FefSigFx and register its RPCs when
 * Game.Start runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Call Collect once the effect's children exist: until then the particle and light arrays stay
    /// empty, and the object is destroyed about one frame after Duration.
    /// </summary>
    public class FefSigLife : MonoBehaviour
    {
        public float Duration = 1f;
        public System.Func<Vector3> Anchor;
        public Vector3 Aim;
        public bool FollowAim;
        public System.Action<float> Tick;
        private float m_start;
        private bool m_stopped;
        private float m_lingerUntil;
        /// <summary>
        /// Starting as empty arrays lets LateUpdate loop over them safely before Collect runs.
        /// </summary>
        private ParticleSystem[] m_ps = new ParticleSystem[0];
        private UnityEngine.Light[] m_lights = new UnityEngine.Light[0];
        private void Awake() { m_start = Time.time; }
        /// <summary>
        /// Searches inactive children as well, and only starts idle systems with a positive rate
        /// over time, so zero-rate systems are left alone.
        /// </summary>
        public void Collect()
        {
            m_ps = GetComponentsInChildren<ParticleSystem>(true);
            m_lights = GetComponentsInChildren<UnityEngine.Light>(true);
            foreach (var p in m_ps)
                if (p != null && !p.isPlaying && p.emission.rateOverTime.constantMax > 0f) p.Play();
        }
        public void Place()
        {
            if (Anchor == null) return;
            Vector3 at;
            // If the anchor throws, the object keeps its last position for this frame.
            try { at = Anchor(); } catch { return; }
            transform.position = at;
            if (FollowAim)
            {
                Vector3 to = Aim - at;
                // The length check keeps LookRotation from getting a zero vector when the aim
                // point sits on the anchor.
                if (to.sqrMagnitude > 0.0001f)
                    transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
            }
        }
        public float Age => Time.time - m_start;
        private void LateUpdate()
        {
            float age = Age;
            Place();
            // A tick that throws is cleared, so the warning is logged once and not every frame.
            try { Tick?.Invoke(age); }
            catch (System.Exception e) { Tick = null; Jotunn.Logger.LogWarning("Signature fx tick: " + e.Message); }
            // The stop runs once, and StopEmitting lets particles already spawned live out their
            // lifetime.
            if (!m_stopped && age >= Duration)
            {
                m_stopped = true;
                float longestLife = 0f;
                foreach (var p in m_ps)
                    if (p != null) { p.Stop(true, ParticleSystemStopBehavior.StopEmitting); longestLife = Mathf.Max(longestLife, p.main.startLifetime.constantMax); }
                foreach (var lr in GetComponentsInChildren<LineRenderer>(true)) if (lr != null) lr.enabled = false;
                // For example, a longest start lifetime of 1.5 puts m_lingerUntil at 1.7 seconds
                // after the stop.
                m_lingerUntil = Time.time + longestLife + 0.2f;
            }
            if (m_stopped)
            {
                // k is the share of the last 0.4 seconds still left, so 0.2 seconds left gives
                // 0.5. It scales the values again every frame, so the fade compounds.
                float k = Mathf.Clamp01((m_lingerUntil - Time.time) / 0.4f);
                foreach (var lt in m_lights)
                    if (lt != null)
                    {
                        var fl = lt.GetComponent<FefFxLight>();
                        if (fl != null) fl.Base *= k; else lt.intensity *= k;
                    }
                bool anyAlive = false;
                foreach (var p in m_ps)
                    if (p != null && p.IsAlive(true)) { anyAlive = true; break; }
                // The object goes once no particle is alive and the longest lifetime has passed
                // since the stop, or in any case 3 seconds after m_lingerUntil.
                if ((!anyAlive && Time.time > m_lingerUntil - 0.2f) || Time.time > m_lingerUntil + 3f)
                    Destroy(gameObject);
            }
        }
        private void OnDestroy() { FefSigFx.Live.Remove(gameObject); }
    }

    public class FefStoneLook : MonoBehaviour
    {
        public float Until;
        /// <summary>
        /// Counts renderers whose original property block was saved.
        /// </summary>
        public int Tinted => m_saved.Count;
        private readonly Dictionary<Renderer, MaterialPropertyBlock> m_saved = new Dictionary<Renderer, MaterialPropertyBlock>();
        private readonly HashSet<Renderer> m_applied = new HashSet<Renderer>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private MaterialPropertyBlock m_mpb;
        private Renderer[] m_rends;
        private float m_rescanAt;
        private static Texture2D s_stone;
        private static Texture2D StoneTex()
        {
            if (s_stone != null) return s_stone;
            // If the lookup throws, the white texture is used instead and cached like a found one.
            try { FefCreaturePartModels.RegisterTextures(); s_stone = GearTex.Get("fef_stone"); }
            catch { s_stone = Texture2D.whiteTexture; }
            return s_stone;
        }
        private void LateUpdate()
        {
            // Destroying the component runs OnDestroy, which restores the saved blocks.
            if (Time.time > Until) { Destroy(this); return; }
            if (m_mpb == null) m_mpb = new MaterialPropertyBlock();
            // Rescanning every second picks up new renderers, and clearing m_applied lets every
            // renderer be tinted again.
            if (m_rends == null || Time.time >= m_rescanAt)
            { m_rends = GetComponentsInChildren<Renderer>(); m_rescanAt = Time.time + 1f; m_applied.Clear(); }
            var tex = StoneTex();
            foreach (var rn in m_rends)
            {
                // Effect renderers and disabled ones keep their look, and a false Add skips
                // renderers already tinted since the last rescan.
                if (rn == null || rn is ParticleSystemRenderer || rn is LineRenderer
                    || rn is TrailRenderer || !rn.enabled || !m_applied.Add(rn)) continue;
                // Only the first block seen is saved, so OnDestroy restores the look from before
                // the tint.
                if (!m_saved.ContainsKey(rn))
                {
                    var saved = new MaterialPropertyBlock();
                    rn.GetPropertyBlock(saved);
                    m_saved[rn] = saved;
                }
                rn.GetPropertyBlock(m_mpb);
                m_mpb.SetColor(ColorId, new Color(0.62f, 0.61f, 0.60f));
                if (tex != null) m_mpb.SetTexture(MainTexId, tex);
                m_mpb.SetColor(EmissionId, Color.black);
                rn.SetPropertyBlock(m_mpb);
            }
        }
        private void OnDestroy()
        {
            foreach (var kv in m_saved)
                if (kv.Key != null) kv.Key.SetPropertyBlock(kv.Value);
            m_saved.Clear();
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    public static class FefSigFx_Attack_Patch
    {
        static void Postfix(Humanoid character, ItemDrop.ItemData weapon, bool __result)
        {
            // A false __result means the attack did not start, and player attacks are left out.
            if (!__result || character == null || character.IsPlayer()) return;
            try { FefSigFx.OnAttackStart(character, weapon); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Signature fx (attack): " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefSigFx_Rpc_Patch
    {
        static void Postfix()
        {
            FefSigFx.RegisterRpcs();
        }
    }
}
