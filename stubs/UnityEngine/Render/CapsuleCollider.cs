// Stand-in for UnityEngine, written for this plug-in: CapsuleCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction = 1;

        internal override Bounds BoundsAt(Matrix4x4 m)
        {
            float d = radius * 2f;
            float h = Math.Max(height, d);
            Vector3 size = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
            return Renderer.ToWorld(m, new Bounds(center, size));
        }
    }
}
