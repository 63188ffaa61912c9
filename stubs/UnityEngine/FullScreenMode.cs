// Stand-in for UnityEngine, written for this plug-in: FullScreenMode.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }
}
