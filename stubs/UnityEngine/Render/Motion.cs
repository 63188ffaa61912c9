// Stand-in for UnityEngine, written for this plug-in: Motion.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object
    {
    }
}
