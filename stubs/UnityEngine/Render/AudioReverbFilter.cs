// Stand-in for UnityEngine, written for this plug-in: AudioReverbFilter.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioReverbFilter : Behaviour
    {
        /// <summary>
        /// Choosing a preset here changes no other field, unlike Unity.
        /// </summary>
        public AudioReverbPreset reverbPreset;
        public float dryLevel;
        public float room;
        public float roomHF;
        public float roomLF;
        public float decayTime = 1f;
        public float decayHFRatio = 0.5f;
        public float reflectionsLevel = -10000f;
        public float reflectionsDelay;
        public float reverbLevel;
        public float reverbDelay = 0.04f;
        public float diffusion = 100f;
        public float density = 100f;
    }
}
