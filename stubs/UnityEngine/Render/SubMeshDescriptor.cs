// Stand-in for UnityEngine, written for this plug-in: SubMeshDescriptor.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;
        public int baseVertex;
        public MeshTopology topology;
    }
}
