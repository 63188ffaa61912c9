// Stand-in for UnityEngine, written for this plug-in: Avatar.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether the rig is humanoid, and its human bone map (bone to transform name).</summary>
    public class Avatar : Object
    {
        public bool isHuman;
        public bool isValid = true;
        public Dictionary<HumanBodyBones, string> m_humanBones = new Dictionary<HumanBodyBones, string>();
    }
}
