// Stand-in for UnityEngine, written for this plug-in: BoxCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        internal override Bounds BoundsAt(Matrix4x4 m)
        {
            return Renderer.ToWorld(m, new Bounds(center, size));
        }
    }
}
