// Stand-in for UnityEngine, written for this plug-in: Shader.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
    }
}
