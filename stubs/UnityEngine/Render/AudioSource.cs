// Stand-in for UnityEngine, written for this plug-in: AudioSource.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float reverbZoneMix = 1f;
        public bool bypassListenerEffects;
        public bool bypassReverbZones;
        public bool ignoreListenerPause;
        /// <summary>Set by Play and Stop; nothing is heard.</summary>
        public bool isPlaying;

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
