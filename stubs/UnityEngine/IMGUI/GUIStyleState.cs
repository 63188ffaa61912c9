// Stand-in for UnityEngine, written for this plug-in: GUIStyleState.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUIStyleState
    {
    }
}
