// Stand-in for UnityEngine, written for this plug-in: MeshCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Only stored; Unity builds a convex hull from it.
        /// </summary>
        public bool convex;

        internal override Bounds BoundsAt(Matrix4x4 m)
        {
            return sharedMesh != null ? Renderer.ToWorld(m, sharedMesh.bounds) : base.BoundsAt(m);
        }
    }
}
