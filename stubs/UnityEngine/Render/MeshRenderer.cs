// Stand-in for UnityEngine, written for this plug-in: MeshRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Shows the mesh of the MeshFilter beside it.</summary>
    public class MeshRenderer : Renderer
    {
        internal override Bounds ContentBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            return m != null ? m.bounds : base.ContentBounds();
        }
    }
}
