// Stand-in for UnityEngine, written for this plug-in: AudioClip.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private int m_samples;
        private int m_channels;
        private int m_frequency;
        public float[] m_data;

        public float length
        {
            get { return m_frequency > 0 ? (float)m_samples / m_frequency : 0f; }
        }

        /// <summary>
        /// Unlike Unity, where the stream argument makes a streamed clip, this stub ignores it and
        /// always allocates lengthSamples × channels floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.m_samples = lengthSamples;
            clip.m_channels = channels;
            clip.m_frequency = frequency;
            clip.m_data = new float[lengthSamples * channels];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data == null) return false;
            int start = offsetSamples * m_channels;
            int n = Math.Min(data.Length, m_data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, m_data, start, n);
            return true;
        }
    }
}
