// Stand-in for UnityEngine, written for this plug-in: FindObjectsSortMode.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
    }
}
