// Stand-in for UnityEngine, written for this plug-in: Vector3.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
    }
}
