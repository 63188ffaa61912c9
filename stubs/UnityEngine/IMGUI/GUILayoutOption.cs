// Stand-in for UnityEngine, written for this plug-in: GUILayoutOption.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUILayoutOption
    {
    }
}
