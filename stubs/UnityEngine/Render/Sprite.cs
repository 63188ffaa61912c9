// Stand-in for UnityEngine, written for this plug-in: Sprite.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
