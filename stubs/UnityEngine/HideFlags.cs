// Stand-in for UnityEngine, written for this plug-in: HideFlags.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave,
    }
}
