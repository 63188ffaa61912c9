// Stand-in for UnityEngine, written for this plug-in: TextAlignment.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum TextAlignment
    {
        Center = 1,
    }
}
