// Stand-in for UnityEngine, written for this plug-in: AudioClip.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
        public float[] m_data;

        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.m_data = new float[lengthSamples * channels];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data == null) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, m_data, start, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data == null) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_data.Length - start);
            if (n <= 0) return false;
            Array.Copy(m_data, start, data, 0, n);
            return true;
        }
    }
}
