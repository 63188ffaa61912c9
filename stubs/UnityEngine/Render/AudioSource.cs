// Stand-in for UnityEngine, written for this plug-in: AudioSource.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
    }
}
