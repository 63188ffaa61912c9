// Stand-in for UnityEngine, written for this plug-in: FindObjectsInactive.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }
}
