// Stand-in for UnityEngine, written for this plug-in: GUIUtility.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public static class GUIUtility
    {
    }
}
