// Stand-in for UnityEngine, written for this plug-in: NativeArray.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
    }
}
