// Stand-in for UnityEngine, written for this plug-in: Avatar.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Avatar : Object
    {
    }
}
