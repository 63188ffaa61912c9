// Stand-in for UnityEngine, written for this plug-in: RectOffset.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class RectOffset
    {
    }
}
