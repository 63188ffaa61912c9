/*
 * Draws a flat ring of line segments around the local player's character whose radius is the
 * movement left this round, converted from feet to metres, with each point dropped onto the ground
 * by a downward raycast. Ensure attaches the component at most once per player object. LateUpdate
 * hides the ring when there is no budget left or the setting is off, builds the LineRenderer on
 * first need, and recomputes the points only when the centre or radius has changed enough.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    /// <summary>
    /// Ground ring around the local player showing the movement left this round.
    /// </summary>
    public class FefBudgetRing : MonoBehaviour
    {
        /// <summary>
        /// Number of ring points; with loop enabled the last point joins back to the first, so 64
        /// points give steps of 5.625 degrees.
        /// </summary>
        private const int N = 64;

        /// <summary>
        /// Layers the per-point ground raycast may hit.
        /// </summary>
        private static readonly int s_mask = LayerMask.GetMask(new string[] { "terrain", "static_solid", "Default", "piece", "Default_small" });

        private LineRenderer m_line;
        /// <summary>
        /// Together with m_lastC and m_lastR this caches the circle last drawn; it is cleared
        /// whenever the ring is hidden so that showing it again forces a full redraw.
        /// </summary>
        private bool m_valid;
        private Vector3 m_lastC;
        private float m_lastR;

        public static void Ensure(Player p)
        {
            if (p == null || p.GetComponent<FefBudgetRing>() != null)
            {
                return;
            }

            p.gameObject.AddComponent<FefBudgetRing>();
        }

        private void LateUpdate()
        {
            FefBudget budget = FefTurnBudget.Local;
            // Shown only on the local player's own object, only while more than 0.05 ft remains,
            // and only if the ShowRing setting is absent or true.
            bool show = budget != null && Player.m_localPlayer != null && gameObject == Player.m_localPlayer.gameObject &&
                        budget.LeftFt > 0.05f && (FefCombat.ShowRing == null || FefCombat.ShowRing.Value);
            if (!show)
            {
                if (m_line != null)
                {
                    m_line.enabled = false;
                }

                m_valid = false;
                return;
            }

            // The renderer lives on a child object and is reused; because positions are in world
            // space, the child's own transform has no effect on where the ring is drawn.
            if (m_line == null)
            {
                GameObject go = new GameObject("FEF_MoveRing");
                go.transform.SetParent(transform, false);
                m_line = go.AddComponent<LineRenderer>();
                m_line.useWorldSpace = true;
                m_line.loop = true;
                m_line.positionCount = N;
                m_line.widthMultiplier = 0.06f;
                m_line.material = new Material(Shader.Find("Sprites/Default"));
                Color color = new Color(0.45f, 0.85f, 1f, 0.8f);
                m_line.startColor = color;
                m_line.endColor = color;
                m_line.shadowCastingMode = ShadowCastingMode.Off;
                m_line.receiveShadows = false;
            }

            m_line.enabled = true;
            float radius = FefSpeeds.FtToM(budget.LeftFt);
            Vector3 centre = transform.position;
            // Keeps the previous points when the centre moved less than 0.1 m (squared distance
            // 0.01) and the radius changed by less than 0.05 m.
            if (m_valid && (centre - m_lastC).sqrMagnitude < 0.01f && Mathf.Abs(radius - m_lastR) < 0.05f)
            {
                return;
            }

            m_valid = true;
            m_lastC = centre;
            m_lastR = radius;
            for (int i = 0; i < N; i++)
            {
                // For example, i = 16 gives an angle of π/2, which puts the point one radius along
                // +z from the centre.
                float angle = i / (float)N * Mathf.PI * 2f;
                Vector3 point = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                float y = centre.y + 0.15f;
                // The ray starts 3 m above the player's height and runs 8 m down, so it finds
                // ground between 3 m above and 5 m below the player; on a hit the point sits 0.12
                // m above the ground, otherwise 0.15 m above the player's feet.
                if (Physics.Raycast(new Vector3(point.x, centre.y + 3f, point.z), Vector3.down, out RaycastHit hit, 8f, s_mask))
                {
                    y = hit.point.y + 0.12f;
                }

                point.y = y;
                m_line.SetPosition(i, point);
            }
        }
    }
}
