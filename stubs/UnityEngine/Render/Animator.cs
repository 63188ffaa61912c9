// Stand-in for UnityEngine, written for this plug-in: Animator.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}
