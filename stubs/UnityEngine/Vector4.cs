// Stand-in for UnityEngine, written for this plug-in: Vector4.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector4
    {
    }
}
