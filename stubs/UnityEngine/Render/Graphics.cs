// Stand-in for UnityEngine, written for this plug-in: Graphics.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Graphics : Object
    {
    }
}
