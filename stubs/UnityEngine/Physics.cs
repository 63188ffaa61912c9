// Stand-in for UnityEngine, written for this plug-in: Physics.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Physics
    {
    }
}
