// Stand-in for UnityEngine, written for this plug-in: TerrainCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class TerrainCollider : Collider
    {
    }
}
