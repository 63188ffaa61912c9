// Stand-in for UnityEngine, written for this plug-in: Physics2D.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Physics2D
    {
    }
}
