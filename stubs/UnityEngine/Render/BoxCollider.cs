// Stand-in for UnityEngine, written for this plug-in: BoxCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
    }
}
