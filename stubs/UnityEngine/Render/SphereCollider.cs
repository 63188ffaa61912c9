// Stand-in for UnityEngine, written for this plug-in: SphereCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
    }
}
