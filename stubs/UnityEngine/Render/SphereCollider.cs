// Stand-in for UnityEngine, written for this plug-in: SphereCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        /// <summary>The sphere keeps its roundness: its radius grows with the largest scale axis.</summary>
        internal override Bounds BoundsAt(Matrix4x4 m)
        {
            float s = Math.Max(m.MultiplyVector(new Vector3(1f, 0f, 0f)).magnitude, Math.Max(m.MultiplyVector(new Vector3(0f, 1f, 0f)).magnitude, m.MultiplyVector(new Vector3(0f, 0f, 1f)).magnitude));
            float r = Math.Abs(radius) * s;
            return new Bounds(m.MultiplyPoint3x4(center), new Vector3(r, r, r) * 2f);
        }
    }
}
