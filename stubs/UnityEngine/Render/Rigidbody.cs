// Stand-in for UnityEngine, written for this plug-in: Rigidbody.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Its pose is its transform's (a pose set on it is the transform's from the next step). Each fixed step moves it by its velocity and gravity and stops it on the ground (Physics.groundHeight) or on a floor (Physics.FloorUnder).</summary>
    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        public Rigidbody()
        {
            s_bodies.Add(this);
        }

        /// <summary>One physics step of the bodies in active objects.</summary>
        internal static void Simulate(float dt)
        {
            s_bodies.RemoveAll(b => b == null);
            List<Bounds> floors = Physics.Floors();
            foreach (Rigidbody b in s_bodies.ToArray())
            {
                if (b != null && b.m_moved)
                {
                    // A pose set on the body reaches its transform now, unless the transform was moved since (then the transform's wins).
                    if (b.transform.position == b.m_movedFrom) b.transform.position = b.m_movedTo;
                    b.m_moved = false;
                }
                if (b == null || b.isKinematic || !b.gameObject.activeInHierarchy) continue;
                if (b.useGravity) b.linearVelocity += Physics.gravity * dt;
                Vector3 pos = b.position + b.linearVelocity * dt;
                float ground = Physics.groundHeight != null ? Physics.groundHeight(pos) : float.NegativeInfinity;
                ground = Mathf.Max(ground, Physics.FloorUnder(floors, b.position, pos));
                if (pos.y < ground)
                {
                    pos.y = ground;
                    b.linearVelocity = new Vector3(b.linearVelocity.x, Mathf.Max(0f, b.linearVelocity.y), b.linearVelocity.z);
                }
                if (pos != b.transform.position) b.transform.position = pos;
            }
        }

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity = 1e32f;
        public float maxLinearVelocity = 1e16f;
        public float sleepThreshold = 0.005f;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;

        public Vector3 velocity
        {
            get { return linearVelocity; }
            set { linearVelocity = value; }
        }

        public float drag
        {
            get { return linearDamping; }
            set { linearDamping = value; }
        }

        private bool m_moved;
        private Vector3 m_movedFrom, m_movedTo;

        /// <summary>The body's pose: set, it reaches the transform at the next physics step.</summary>
        public Vector3 position
        {
            get { return m_moved && transform.position == m_movedFrom ? m_movedTo : transform.position; }
            set { m_moved = true; m_movedFrom = transform.position; m_movedTo = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>A body at rest (kinetic energy per mass under the threshold), or a kinematic one, sleeps.</summary>
        public bool IsSleeping()
        {
            return isKinematic || 0.5f * (linearVelocity.sqrMagnitude + angularVelocity.sqrMagnitude) < sleepThreshold;
        }

        /// <summary>Changes the velocity as one physics step of the force would.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Impulse: linearVelocity += force / m; break;
                case ForceMode.Acceleration: linearVelocity += force * dt; break;
                default: linearVelocity += force / m * dt; break;
            }
        }
    }
}
