using System;
using Jotunn;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Keeps summon looks and health multipliers in step with the values stored on each summon's
    /// ZDO, so a reloaded or re-streamed creature can get them back.
    /// </summary>
    public static class FefSummonUpkeep
    {
        /// Looks a summon can wear: a display name, a tint and a glow.
        public class Look { public string Name; public Color Tint = Color.white; public Color Emission = Color.black; }

        /// <summary>
        /// Keys are the look ids stored under LookKey; an id not listed here leaves the creature
        /// unchanged.
        /// </summary>
        public static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>
        {
            { "defender",        new Look { Name = "Forge Defender",  Tint = new Color(0.90f, 0.66f, 0.40f), Emission = new Color(0.32f, 0.15f, 0.03f) } },
            { "thrall_skeleton", new Look { Name = "Skeletal Thrall", Tint = new Color(0.72f, 0.88f, 0.72f), Emission = new Color(0.04f, 0.28f, 0.10f) } },
            { "thrall_zombie",   new Look { Name = "Zombie Thrall",   Tint = new Color(0.55f, 0.72f, 0.50f), Emission = new Color(0.04f, 0.24f, 0.08f) } },
            { "zombie",          new Look { Name = "Zombie",          Tint = new Color(0.60f, 0.75f, 0.55f) } },
        };

        public static void SetHealthMult(Character c, float mult)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            // The ZDO write below needs ownership, so a non-owner claims it first.
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            c.m_nview.GetZDO().Set(FefSummons.HpMultKey, mult);
            // fill is true: a freshly set multiplier starts the summon at full health.
            KeepHealth(c, mult, true);
        }

        public static void SetLook(Character c, string look)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            // A null look is stored as an empty string, which Apply and ApplyLook skip.
            c.m_nview.GetZDO().Set(FefSummons.LookKey, look ?? "");
            ApplyLook(c, look);
        }

        /// Remembers the look applied to a creature, the renderers already done and the material copies made.
        private class Tinted : MonoBehaviour { public string Look; public readonly HashSet<Renderer> Done = new HashSet<Renderer>(); public readonly List<Material> Made = new List<Material>(); void OnDestroy() { foreach (var m in Made) if (m != null) Destroy(m); } }

        /// <summary>How many times Apply ran, and how many of them had to put max health right.</summary>
        public static int ApplyCalls, FixedFixes;

        /// Reapplies a summon's look, and on the owner its health multiplier.
        public static void Apply(Character c, ZDO z)
        {
            ApplyCalls++;
            // Runs again on respawn or reload; a failure is only logged, so one broken summon
            // cannot stop the others.
            try
            {
                string look = z.GetString(FefSummons.LookKey, "");
                if (look.Length > 0) ApplyLook(c, look);
                // Only the owner writes health, so clients don't fight over max health.
                if (c.m_nview.IsOwner())
                {
                    float mult = z.GetFloat(FefSummons.HpMultKey, 1f);
                    // A multiplier within 0.001 of 1 counts as unchanged, so plain summons keep
                    // their normal health.
                    if (Mathf.Abs(mult - 1f) > 0.001f) KeepHealth(c, mult, false);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Summon upkeep: " + e.Message); }
        }

        /// Max health a summon with this health multiplier should have.
        public static float WantedMaxHealth(Character c, float mult)
            => c.GetMaxHealthBase() * Mathf.Max(1, c.GetLevel()) * mult;

        /// Put Max health at the wanted number. fill = start at full health rather than
        /// keep the current fraction of health.
        private static void KeepHealth(Character c, float mult, bool fill)
        {
            // Example: base 100, level 2, mult 1.3 gives a max of 260. Level 0 still counts as 1.
            float want = WantedMaxHealth(c, mult);
            if (want <= 0f) return;
            // Skipped when max health is already within 1 point, so a repeated Apply doesn't keep
            // rescaling health.
            if (!fill && Mathf.Abs(c.GetMaxHealth() - want) <= 1f) return;
            // Keeps the current health fraction, e.g. 50 of 200 becomes 130 of 520. The Max(1)
            // guards against dividing by zero.
            float fraction = fill ? 1f : c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
            c.SetMaxHealth(want);
            c.SetHealth(want * Mathf.Clamp01(fraction));
            FixedFixes++;
            // The max set is kept on the summon, so any client can read what it was fixed to.
            if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner()) c.m_nview.GetZDO().Set("fef_fixmax", want);
        }

        private static void ApplyLook(Character c, string id)
        {
            if (c == null || string.IsNullOrEmpty(id) || !Looks.TryGetValue(id, out Look look)) return;
            var t = c.GetComponent<Tinted>() ?? c.gameObject.AddComponent<Tinted>();
            // A new look id clears the done set, so every renderer gets the new tint.
            if (t.Look != id) { t.Look = id; t.Done.Clear(); }
            if (!string.IsNullOrEmpty(look.Name) && c.m_name != look.Name) c.m_name = look.Name;
            foreach (var r in c.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                // Set.Add fails for a renderer already tinted, so running again never multiplies
                // the tint twice.
                if (!t.Done.Add(r)) continue;   // already done for this look
                // Reading .materials returns per-renderer copies; they are kept in Made so
                // OnDestroy can free them.
                var mats = r.materials;          // instances - don't touch the shared prefab
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    t.Made.Add(m);
                    if (look.Tint != Color.white && m.HasProperty("_Color"))
                    {
                        var col = m.GetColor("_Color");
                        // The tint multiplies the existing colour, so the original texture shading
                        // stays and alpha is left as it was.
                        m.SetColor("_Color", new Color(col.r * look.Tint.r, col.g * look.Tint.g, col.b * look.Tint.b, col.a));
                    }
                    // A black emission, as on the plain zombie look, leaves the glow alone.
                    if (look.Emission.maxColorComponent > 0.001f && m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", look.Emission);
                    }
                }
                // Assigning the array back is what puts the changed copies on the renderer.
                r.materials = mats;
            }
        }

        /// The look id stored on a summon, or "".
        public static string LookOf(Character c)
            => (c != null && c.m_nview != null && c.m_nview.IsValid()) ? c.m_nview.GetZDO().GetString(FefSummons.LookKey, "") : "";
    }
}
