using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Small fliers (Cloaker, Couatl): flying with slow and fast speeds from their band,
    /// altitude held inside the band by FefGlideHold instead of the game's random flight,
    /// and any default item whose attack toggles flying removed.
    /// </summary>
    public static class FefSmallFlyers
    {
        /// <summary>Altitude min, altitude max, slow fly speed, fast fly speed - or null.</summary>
        public static float[] Band(string id)
        {
            switch (id)
            {
                // For Cloaker, the held height is (1.7 + 2.5) / 2 = 2.1.
                case "Cloaker":        return new[] { 1.7f, 2.5f, 3.0f, 5.5f };
                case "Couatl":         return new[] { 2.4f, 3.4f, 3.0f, 5.5f };
                default: return null;
            }
        }

        public static bool IsGlider(FefMonsterDef d) { return d != null && Band(d.Id) != null; }

        public static void Apply(GameObject prefab, FefMonsterDef d)
        {
            if (!IsGlider(d) || prefab == null) return;
            var band = Band(d.Id);

            var ch = prefab.GetComponent<Character>();
            if (ch != null)
            {
                ch.m_flying = true;
                ch.m_flySlowSpeed = band[2];
                ch.m_flyFastSpeed = band[3];
                // Turn speed is raised to at least 6 and never lowered.
                if (ch.m_flyTurnSpeed < 6f) ch.m_flyTurnSpeed = 6f;
            }

            // no random flight; the altitude band comes from ours
            var ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_randomFly = false;
                ai.m_flyAltitudeMin = band[0];
                ai.m_flyAltitudeMax = band[1];
                ai.m_flyAbsMinAltitude = 0f;
            }

            var human = prefab.GetComponent<Humanoid>();
            if (human != null && human.m_defaultItems != null)
            {
                var items = new List<GameObject>();
                foreach (var it in human.m_defaultItems)
                {
                    var item = it != null ? it.GetComponent<ItemDrop>() : null;
                    var atk = item != null ? item.m_itemData.m_shared.m_attack : null;
                    if (atk == null || !atk.m_toggleFlying) items.Add(it);   // drop items whose attack toggles flying
                }
                human.m_defaultItems = items.ToArray();
            }

            // Reuses an existing component, so applying twice adds no second one.
            var hold = prefab.GetComponent<FefGlideHold>() ?? prefab.AddComponent<FefGlideHold>();
            hold.Min = band[0];
            hold.Max = band[1];
        }
    }

    /// <summary>Keeps a flier flying and, while it has no target, holds it at the middle
    /// of its band above whatever is below it.</summary>
    public class FefGlideHold : MonoBehaviour
    {
        /// <summary>
        /// Apply overwrites these defaults with the band.
        /// </summary>
        public float Min = 1.2f;
        public float Max = 2f;
        Rigidbody m_rb;
        MonsterAI m_ai;
        Character m_ch;

        void FixedUpdate()
        {
            if (m_rb == null) m_rb = GetComponent<Rigidbody>();
            if (m_ai == null) m_ai = GetComponent<MonsterAI>();
            // Kinematic bodies are not moved by velocity, so nothing is done for them.
            if (m_rb == null || m_rb.isKinematic) return;

            var ch = m_ch != null ? m_ch : (m_ch = GetComponent<Character>());
            // A dead character is not set flying again.
            if (ch != null && !ch.m_flying && !ch.IsDead()) ch.m_flying = true;

            // with a target it may come down lower and the AI flies it
            bool hunting = m_ai != null && m_ai.GetTargetCreature() != null;
            // While hunting, the minimum is at most 0.9; for Cloaker, 1.7 becomes 0.9. It returns
            // to Min once the target is gone.
            if (m_ai != null) m_ai.m_flyAltitudeMin = hunting ? Mathf.Min(Min, 0.9f) : Min;
            if (hunting) return;

            // The ray starts 0.3 above the body and reaches 30. When nothing is hit below, no
            // correction is made.
            if (!Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out var hit, 30f,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore))
                return;
            float height = hit.distance - 0.3f;
            float target = 0.5f * (Min + Max);
            var v = m_rb.linearVelocity;
            // Only vertical speed is replaced. For Couatl the target is 2.9: at height 2.0 the
            // speed is (2.9 - 2.0) × 2 = 1.8, clamped to 1.5; at height 4.0 it is -2.2, clamped to
            // -1.2.
            v.y = Mathf.Clamp((target - height) * 2f, -1.2f, 1.5f);
            m_rb.linearVelocity = v;
        }
    }
}
