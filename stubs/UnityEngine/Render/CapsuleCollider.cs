// Stand-in for UnityEngine, written for this plug-in: CapsuleCollider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
    }
}
