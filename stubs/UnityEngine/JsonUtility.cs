// Stand-in for UnityEngine, written for this plug-in: JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class JsonUtility
    {
    }
}
