// Stand-in for UnityEngine, written for this plug-in: ReflectionProbe.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ReflectionProbe : Behaviour
    {
        public static Texture defaultTexture;
        public ReflectionProbeMode mode;
        public Vector3 size = new Vector3(10f, 10f, 10f);
        public Vector3 center;
        public bool boxProjection;
        public int importance = 1;
        public float intensity = 1f;
        public Texture customBakedTexture;

        public Texture texture
        {
            // Probes in other modes give null here, unlike Unity, which returns their baked or
            // realtime texture.
            get { return mode == ReflectionProbeMode.Custom ? customBakedTexture : null; }
        }
    }
}
