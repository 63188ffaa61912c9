// Stand-in for UnityEngine, written for this plug-in: HideInInspector.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class HideInInspector : Attribute
    {
    }
}
