// Stand-in for UnityEngine, written for this plug-in: GUILayoutUtility.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public static class GUILayoutUtility
    {
    }
}
