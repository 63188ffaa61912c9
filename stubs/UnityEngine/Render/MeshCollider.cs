// Stand-in for UnityEngine, written for this plug-in: MeshCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
    }
}
