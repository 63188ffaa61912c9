// Stand-in for UnityEngine, written for this plug-in: FocusType.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum FocusType
    {
        Passive = 2,
    }
}
