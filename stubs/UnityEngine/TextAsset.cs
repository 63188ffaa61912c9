// Stand-in for UnityEngine, written for this plug-in: TextAsset.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class TextAsset : Object
    {
    }
}
