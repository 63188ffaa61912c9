// Stand-in for UnityEngine, written for this plug-in: Font.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Font : Object
    {
    }
}
