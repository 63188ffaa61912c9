// Stand-in for UnityEngine, written for this plug-in: RenderSettings.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderSettings : Object
    {
    }
}
