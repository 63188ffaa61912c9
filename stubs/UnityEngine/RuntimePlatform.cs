// Stand-in for UnityEngine, written for this plug-in: RuntimePlatform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer,
    }
}
