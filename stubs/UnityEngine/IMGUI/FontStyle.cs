// Stand-in for UnityEngine, written for this plug-in: FontStyle.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
    }
}
