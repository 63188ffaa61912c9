// Stand-in for UnityEngine, written for this plug-in: EventType.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }
}
