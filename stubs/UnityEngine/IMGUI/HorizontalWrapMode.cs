// Stand-in for UnityEngine, written for this plug-in: HorizontalWrapMode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1,
    }
}
