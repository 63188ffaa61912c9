// Stand-in for UnityEngine, written for this plug-in: ImagePosition.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum ImagePosition
    {
    }
}
