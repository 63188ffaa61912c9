// Stand-in for UnityEngine, written for this plug-in: EventType.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum EventType
    {
        KeyDown,
        Layout,
        MouseDown,
        MouseDrag,
        MouseUp,
        Repaint,
    }
}
