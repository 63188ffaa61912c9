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
        private bool m_playing;
        private float m_started;

        /// <summary>From Play until Stop or the clip's length has gone by (a looping clip plays on); nothing is heard.</summary>
        public bool isPlaying
        {
            get { return m_playing && clip != null && (loop || Time.unscaledTime - m_started < clip.length); }
        }

        public void Play()
        {
            m_playing = true;
            m_started = Time.unscaledTime;
        }

        public void Stop()
        {
            m_playing = false;
        }
    }
}
