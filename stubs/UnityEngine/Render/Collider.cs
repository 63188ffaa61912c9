// Stand-in for UnityEngine, written for this plug-in: Collider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its shape; its world bounds, from the shape placed by its transform, answer the physics queries.</summary>
    public class Collider : Component
    {
        private bool m_enabled = true;

        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        /// <summary>World-space box around the shape; empty while the collider is off or its object inactive.</summary>
        public Bounds bounds
        {
            get
            {
                if (!IsLive()) return new Bounds(Vector3.zero, Vector3.zero);
                return BoundsAt(transform.localToWorldMatrix);
            }
        }

        internal bool IsLive()
        {
            return this != null && m_enabled && gameObject != null && gameObject.activeInHierarchy;
        }

        /// <summary>The shape's box with the collider placed by a matrix.</summary>
        internal virtual Bounds BoundsAt(Matrix4x4 m)
        {
            return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Physics.CastBox(this, bounds, ray.origin, ray.direction, maxDistance, out hitInfo);
        }
    }
}
