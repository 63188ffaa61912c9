// Stand-in for UnityEngine, written for this plug-in: ColorSpace.
using System;

namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }
}
