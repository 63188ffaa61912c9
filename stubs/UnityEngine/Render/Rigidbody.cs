// Stand-in for UnityEngine, written for this plug-in: Rigidbody.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
    }
}
