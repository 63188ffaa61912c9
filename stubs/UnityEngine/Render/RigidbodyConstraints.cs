// Stand-in for UnityEngine, written for this plug-in: RigidbodyConstraints.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeAll = 126,
    }
}
