// Stand-in for UnityEngine, written for this plug-in: Matrix4x4.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Matrix4x4
    {
    }
}
