// Stand-in for UnityEngine, written for this plug-in: AudioReverbFilter.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioReverbFilter : Behaviour
    {
    }
}
