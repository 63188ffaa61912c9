// Stand-in for UnityEngine, written for this plug-in: AsyncGPUReadback.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class AsyncGPUReadback
    {
    }
}
