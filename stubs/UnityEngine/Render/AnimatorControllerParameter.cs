// Stand-in for UnityEngine, written for this plug-in: AnimatorControllerParameter.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }
}
