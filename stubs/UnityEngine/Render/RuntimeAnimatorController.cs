// Stand-in for UnityEngine, written for this plug-in: RuntimeAnimatorController.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }
}
