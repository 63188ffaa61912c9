/*
 * Spawns a rock from a visual template and moves it with a gravity-free rigidbody at a fixed
 * velocity. Each physics step it checks a sphere of the trigger radius. A building piece destroys
 * the rock, and the first destructible that is neither the thrower nor a player takes one blunt
 * hit before the rock is destroyed. Rocks that hit nothing are removed after their lifetime.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // A local-only rock thrown from an animal form: flies straight, hurts the
    // first creature it touches and breaks on building pieces.
    public class WildShapeThrownRock : MonoBehaviour
    {
        /// <summary>
        /// Shared by every rock, and refilled at the start of each FixedUpdate before it is read.
        /// </summary>
        private static readonly Collider[] s_overlapBuf = new Collider[64];

        private float _damage;
        private float _hitRadius;
        private Character _attacker;
        private readonly HashSet<IDestructible> _hitTargets = new HashSet<IDestructible>();

        public static WildShapeThrownRock Spawn(GameObject visualTemplate, Vector3 position, Vector3 direction, float speed, float lifetime, float triggerRadius, float damage, Character attacker)
        {
            GameObject go = NoNetSpawn.Spawn(visualTemplate, position, Quaternion.LookRotation(direction));
            go.name = "FairyRace_WildShapeThrownRock";
            go.SetActive(true);
            // The copy keeps its looks, but its item, network view and transform sync components
            // are turned off.
            DisableIfPresent<ItemDrop>(go);
            DisableIfPresent<ZNetView>(go);
            DisableIfPresent<ZSyncTransform>(go);
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                // All colliders become triggers, so the rock passes through things instead of
                // bouncing. Sphere colliders take the trigger radius.
                col.isTrigger = true;
                if (col is SphereCollider sphere)
                    sphere.radius = triggerRadius;
            }
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body == null)
                body = go.AddComponent<Rigidbody>();
            // No gravity plus a fixed velocity make the flight a straight line along direction at
            // speed.
            body.useGravity = false;
            body.isKinematic = false;
            body.linearVelocity = direction.normalized * speed;
            WildShapeThrownRock rock = go.AddComponent<WildShapeThrownRock>();
            rock._damage = damage;
            rock._hitRadius = triggerRadius;
            rock._attacker = attacker;
            // Removes the rock after lifetime seconds if it never hits anything.
            Object.Destroy(go, lifetime);
            return rock;
        }

        private static void DisableIfPresent<T>(GameObject root) where T : Behaviour
        {
            T comp = root.GetComponent<T>();
            if (comp != null)
                comp.enabled = false;
        }

        private void FixedUpdate()
        {
            int count = Physics.OverlapSphereNonAlloc(transform.position, _hitRadius, s_overlapBuf);
            Collider[] hits = s_overlapBuf;
            // A full buffer may mean some colliders were missed, so this step falls back to the
            // allocating OverlapSphere to get them all.
            if (count >= s_overlapBuf.Length)
            {
                hits = Physics.OverlapSphere(transform.position, _hitRadius);
                count = hits.Length;
            }
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i];
                // Colliders are handled in the order returned, so a building piece reached before
                // a creature ends the rock with no damage.
                if (WildShapeHitFilter.IsBuildingPiece(col))
                {
                    Object.Destroy(gameObject);
                    return;
                }
                IDestructible target = col.GetComponentInParent<IDestructible>();
                if (target == null) continue;
                Character character = target as Character;
                // The thrower and every player are never hit.
                if (character != null && (character == _attacker || character.IsPlayer())) continue;
                // Add returns false for a target this rock has already hit.
                if (!_hitTargets.Add(target)) continue;

                HitData hit = new HitData();
                // The hit carries only blunt damage, placed at the rock's position and heading
                // along its velocity.
                hit.m_damage.m_blunt = _damage;
                hit.m_point = transform.position;
                Rigidbody body = GetComponent<Rigidbody>();
                hit.m_dir = body != null ? body.linearVelocity.normalized : transform.forward;
                // The attacker's id is set only when its network view is valid.
                if (_attacker != null && _attacker.m_nview != null && _attacker.m_nview.IsValid())
                    hit.m_attacker = _attacker.m_nview.GetZDO().m_uid;
                target.Damage(hit);
                Object.Destroy(gameObject);
                return;
            }
        }
    }
}
