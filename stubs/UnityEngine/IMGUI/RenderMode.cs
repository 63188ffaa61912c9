// Stand-in for UnityEngine, written for this plug-in: RenderMode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }
}
