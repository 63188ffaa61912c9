// Stand-in for UnityEngine, written for this plug-in: UnityEvent.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
    }
}
