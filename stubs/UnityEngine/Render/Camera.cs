// Stand-in for UnityEngine, written for this plug-in: Camera.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }
}
