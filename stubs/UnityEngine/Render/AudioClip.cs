// Stand-in for UnityEngine, written for this plug-in: AudioClip.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
    }
}
