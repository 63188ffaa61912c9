// Stand-in for UnityEngine, written for this plug-in: Canvas.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
    }
}
