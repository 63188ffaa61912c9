/*
 * Helpers for wild-shape hits: spotting building pieces by a WearNTear parent, and ray-testing for
 * blocking geometry between an eye point and a target.
 */
using UnityEngine;

namespace FairyRace
{
    public static class WildShapeHitFilter
    {
        private static int s_blockMask = -1;

        public static bool IsBuildingPiece(Collider col)
        {
            return col != null && col.GetComponentInParent<WearNTear>() != null;
        }

        // True when nothing solid lies between the eye and the target's closest point.
        public static bool HasLineOfSight(Vector3 eye, Collider target, Vector3 aimPoint)
        {
            if (target == null) return false;
            // A value of -1 marks the layer mask as not built yet. It is built once on first use
            // and then reused.
            if (s_blockMask == -1)
                s_blockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "piece_nonsolid");
            Vector3 toTarget = target.ClosestPoint(aimPoint) - eye;
            float distance = toTarget.magnitude;
            // Targets closer than 0.05 units count as visible without casting a ray.
            if (distance < 0.05f) return true;
            // The ray stops 0.05 short of the target point so the target's own surface is not hit.
            // Colliders in the target's hierarchy or the local player's are skipped, and any other
            // hit blocks sight.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, toTarget / distance, distance - 0.05f, s_blockMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider == target) continue;
                if (hit.collider.transform.IsChildOf(target.transform.root)) continue;
                if (Player.m_localPlayer != null && hit.collider.transform.IsChildOf(Player.m_localPlayer.transform)) continue;
                return false;
            }
            return true;
        }
    }
}
