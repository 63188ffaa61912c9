// Stand-in for UnityEngine, written for this plug-in: TextMesh.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class TextMesh : Behaviour
    {
    }
}
