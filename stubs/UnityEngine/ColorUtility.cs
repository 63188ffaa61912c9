// Stand-in for UnityEngine, written for this plug-in: ColorUtility.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class ColorUtility
    {
    }
}
