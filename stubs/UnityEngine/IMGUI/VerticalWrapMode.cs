// Stand-in for UnityEngine, written for this plug-in: VerticalWrapMode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum VerticalWrapMode
    {
        Overflow = 1,
    }
}
