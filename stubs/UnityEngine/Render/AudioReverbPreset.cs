// Stand-in for UnityEngine, written for this plug-in: AudioReverbPreset.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioReverbPreset
    {
        User = 27,
    }
}
