// Stand-in for UnityEngine, written for this plug-in: UnityAction.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
