// Stand-in for UnityEngine, written for this plug-in: GUISkin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUISkin : ScriptableObject
    {
    }
}
